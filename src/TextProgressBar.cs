/*
 * Progress bar that paints its own "value/maximum" label on the left and a proportional meter in
 * the remaining width. Once the handle exists, it switches to user painting with double buffering
 * and copies the text color from the parent at that moment.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;

namespace Alledor
{
	/// <summary>
	/// 進捗を値と最大値で表示する<see cref="ProgressBar"/>。
	/// </summary>
	class TextProgressBar : ProgressBar
	{
		Color textColor;

		/// <summary>
		/// 親コントロールの色を前景色とした初期化を行います。
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "Parent/return")]
		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			textColor = Parent!.ForeColor;
			SetStyle(ControlStyles.UserPaint, true);
			DoubleBuffered = true;
		}

		/// <summary>
		/// 値と最大値の表示とメーターを描画します。
		/// </summary>
		[SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			string valueText = string.Format("{0:N0}/{1:N0}", Value, Maximum);
			int textWidth = TextRenderer.MeasureText(valueText, Font).Width;
			// The label box is exactly as wide as the measured text, so the meter starts right
			// after it and moves as the digits grow.
			Rectangle textBounds = new Rectangle(0, 0, textWidth, ClientRectangle.Height);
			TextRenderer.DrawText(e.Graphics, valueText, Font, textBounds, textColor, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
			// With Maximum at 0 there is nothing to count, and the meter stays empty.
			double factor = Maximum == 0 ? 0 : (double)Value / Maximum;
			Rectangle meterBounds = new Rectangle(textBounds.Width, 0, ClientRectangle.Width - textBounds.Width, ClientRectangle.Height);
			// The chunks sit one pixel inside the meter border. For a 102-pixel meter at 30/60,
			// the filled width is (100 * 0.5) = 50.
			Rectangle chunksBounds = new Rectangle(meterBounds.X + 1, meterBounds.Y + 1, (int)((meterBounds.Width - 2) * factor), meterBounds.Height - 2);
			if (ProgressBarRenderer.IsSupported)
			{
				ProgressBarRenderer.DrawHorizontalBar(e.Graphics, meterBounds);
				ProgressBarRenderer.DrawHorizontalChunks(e.Graphics, chunksBounds);
			}
			else
			{
				// Without visual styles, plain fills in BackColor and ForeColor take the place of
				// the themed bar.
				using (Brush backBrush = new SolidBrush(BackColor))
				using (Brush foreBrush = new SolidBrush(ForeColor))
				{
					e.Graphics.FillRectangle(backBrush, meterBounds);
					e.Graphics.FillRectangle(foreBrush, chunksBounds);
				}
			}
		}
	}
}
