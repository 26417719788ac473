/*
 * Plays the system beep as an audible warning and offers guard checks for null, zero and empty
 * collections that beep before reporting the failed check. The static constructor chooses the
 * sound once from the mute flag, before any member is first used. Warn then plays that sound, or
 * stays silent when none was chosen. IsNull, IsZero and NoElement each return true and beep on the
 * bad case, so a caller can write "if (Notice.IsNull(x)) return;".
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Media;

namespace Alledor
{
	/// <summary>
	/// <see cref="Warn"/>メソッド呼び出し時にエラー音を発します。
	/// </summary>
	static class Notice
	{
		/// <summary>
		/// <c>true</c>の時、<see cref="Warn"/>で無音にします。
		/// </summary>
		static bool mute = false;

		/// <summary>
		/// <see cref="Warn"/>で再生する<see cref="SystemSound"/>。
		/// <c>null</c>の場合だと、無音。
		/// </summary>
		static SystemSound? sound = null;

		/// <summary>
		/// 再生するエラー音を設定します。
		/// </summary>
		static Notice()
		{
			// Runs once, so setting mute later cannot change the sound already chosen.
			if (!mute)
			{
				sound = SystemSounds.Beep;
			}
		}

		/// <summary>
		/// エラー音を再生します。
		/// </summary>
		public static void Warn()
		{
			if (sound != null)
			{
				sound.Play();
			}
		}

		/// <summary>
		/// メソッドの引数が<c>null</c>でないか判定して、<c>null</c>だったら、エラー音を再生します。
		/// </summary>
		/// <param name="obj"><c>null</c>チェックするオブジェクト</param>
		/// <returns>nullだったら、<c>true</c>。違ったら、<c>false</c></returns>
		[SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0")]
		[SuppressMessage("Microsoft.Usage", "CA2225:OperatorOverloadsHaveNamedAlternates", MessageId = "null")]
		[SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "obj")]
		public static bool IsNull(object? obj)
		{
			if (obj == null)
			{
				Warn();
				return true;
			}
			return false;
		}

		/// <summary>
		/// メソッドの引数が<c>0</c>でないか判定して、<c>0</c>だったら、エラー音を再生します。
		/// </summary>
		/// <param name="num">数</param>
		/// <returns>0だったら、<c>true</c>。違ったら、<c>false</c></returns>
		[SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0")]
		[SuppressMessage("Microsoft.Usage", "CA2225:OperatorOverloadsHaveNamedAlternates", MessageId = "null")]
		public static bool IsZero(int num)
		{
			if (num == 0)
			{
				Warn();
				return true;
			}
			return false;
		}

		/// <summary>
		/// コレクションのカウントが<c>0</c>以外か判定して、<c>0</c>だったら、エラー音を再生します。
		/// </summary>
		/// <param name="collection">コレクション</param>
		/// <returns>empyだったら、<c>true</c>。違ったら、<c>false</c></returns>
		[SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "collection")]
		public static bool NoElement(this ICollection collection)
		{
			// As an extension on ICollection it reads Count directly, so a null collection throws
			// instead of beeping.
			if (collection.Count == 0)
			{
				Warn();
				return true;
			}
			return false;
		}
	}
}
