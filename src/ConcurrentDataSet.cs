using System;
using System.Data;
using System.Runtime.CompilerServices;
using System.Threading;
using Alledor.Properties;

namespace Alledor
{
	/// <summary>
	/// カタログの<see cref="DataSet"/>を守る、ただ一つの再帰可能な読み書きロックです。
	/// 待ち時間は<c>lockTimeout</c>ミリ秒で、過ぎると<see cref="TimeoutException"/>を投げます。
	/// </summary>
	internal static class ConcurrentDataSet
	{
		// The program holds one catalogue at a time, so one process-wide lock serves it. Recursion
		// is needed: DataTable events raised inside a write read again, and lazy queries enumerated
		// under a read lock call the locked getters.
		private static readonly ReaderWriterLockSlim rwLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
		private static readonly int lockTimeout = Settings.Default.lockTimeout;

		/// <summary>
		/// 読み取りロックを取得します。
		/// </summary>
		/// <exception cref="TimeoutException"/>
		public static void EnterRead(DataSet dataSet)
		{
			EnterRead(operation: "Save");
		}

		/// <summary>
		/// 読み取りロックを解放します。ロックを持っていなければ何もしません。
		/// </summary>
		public static void ExitRead(DataSet dataSet)
		{
			// Save calls EnterRead inside its try, so a timed-out EnterRead still reaches here.
			if (rwLock.IsReadLockHeld)
			{
				rwLock.ExitReadLock();
			}
		}

		/// <summary>
		/// 読み取りロックの下で<paramref name="func"/>を実行します。
		/// </summary>
		internal static T Read<T>(Func<T> func, [CallerMemberName] string operation = null)
		{
			EnterRead(operation);
			try
			{
				return func();
			}
			finally
			{
				rwLock.ExitReadLock();
			}
		}

		/// <summary>
		/// 書き込みロックの下で<paramref name="func"/>を実行します。
		/// </summary>
		internal static T Write<T>(Func<T> func, [CallerMemberName] string operation = null)
		{
			if (!rwLock.TryEnterWriteLock(lockTimeout))
			{
				throw new TimeoutException(string.Format(Resources.operationTimedOut, operation));
			}
			try
			{
				return func();
			}
			finally
			{
				rwLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// 書き込みロックの下で<paramref name="action"/>を実行します。
		/// </summary>
		internal static void Write(Action action, [CallerMemberName] string operation = null)
		{
			Write<object>(() =>
			{
				action();
				return null;
			}, operation);
		}

		private static void EnterRead(string operation)
		{
			if (!rwLock.TryEnterReadLock(lockTimeout))
			{
				throw new TimeoutException(string.Format(Resources.operationTimedOut, operation));
			}
		}
	}
}
