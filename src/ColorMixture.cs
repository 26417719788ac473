using System.Drawing;

namespace Alledor
{
	/// <summary>
	/// 2 つの色を混ぜます。
	/// </summary>
	internal static class ColorMixture
	{
		/// <summary>
		/// 成分ごとに <paramref name="first"/> を <paramref name="ratio"/>、<paramref name="second"/> を残りの割合で混ぜた不透明の色を返します。
		/// </summary>
		/// <param name="ratio">0 から 1 までの <paramref name="first"/> の割合。</param>
		public static Color Mix(Color first, Color second, double ratio)
		{
			return Color.FromArgb(
				(int)(first.R * ratio + second.R * (1 - ratio)),
				(int)(first.G * ratio + second.G * (1 - ratio)),
				(int)(first.B * ratio + second.B * (1 - ratio)));
		}
	}
}
