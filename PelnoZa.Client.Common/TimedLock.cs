using System;
using System.Threading;

namespace PelnoZa.Client.Common
{
	/// <summary>
	/// A lock for <c>using</c> that gives up after a timeout with a <see cref="LockTimeoutException"/>, instead of
	/// waiting for ever; the owner reports its stack trace to that exception when it releases the lock.
	/// </summary>
	public readonly struct TimedLock : IDisposable
	{
		private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

		private readonly object _target;

		private TimedLock(object target)
		{
			_target = target;
		}

		public static TimedLock Lock(object target)
		{
			// Throws after ten seconds, so a TimedLock value is only handed out while the lock is
			// held.
			if (!Monitor.TryEnter(target, DefaultTimeout))
				throw new LockTimeoutException(target);
			return new TimedLock(target);
		}

		public void Dispose()
		{
			// Reported before Exit, while this thread still owns the lock.
			LockTimeoutException.ReportStackTraceIfError(_target, Environment.CurrentManagedThreadId);
			Monitor.Exit(_target);
		}
	}
}
