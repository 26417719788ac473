using System.Reflection;
using System.Windows.Forms;

namespace Alledor
{
	/// <summary>
	/// 一行を表示して、エリップシスで文字をカットオフして、下部にエッジを追加する<see cref="Label"/>。
	/// </summary>
	class SingleLineLabel : Label
	{
		/// <summary>
		/// 描画処理を実行します。
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			var bounds = ClientRectangle;
			// 下側にエッジを追加
			int lineY = bounds.Bottom - 1;
			e.Graphics.DrawLine(System.Drawing.SystemPens.ControlDark, bounds.Left, lineY, bounds.Right, lineY);
			var image = Image;
			if (image != null)
			{
				DrawImage(e.Graphics, image, bounds, ImageAlign);
			}
			TextRenderer.DrawText(e.Graphics, Text, Font, bounds, ForeColor,
				TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
			// The preferred size is compared with the bounds to decide whether the text was cut
			// off.
			var textSize = GetPreferredSize(bounds.Size);
			var showToolTip = bounds.Width < textSize.Width || bounds.Height < textSize.Height;
#pragma warning disable CS8600, CS8602, CS8604
			// Label only shows its ellipsis tooltip when this private flag is set, and custom
			// painting skips the code that sets it. Mono's Label has no such field.
			typeof(Label).GetField("showToolTip", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(this, showToolTip);
#pragma warning restore CS8600, CS8602, CS8604
		}
	}
}
