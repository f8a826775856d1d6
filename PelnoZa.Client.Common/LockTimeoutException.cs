/*
 * Exception for a lock-acquisition timeout that can later report where the lock was held. The
 * constructor registers an unsignaled event under the lock target in a shared static table. A
 * later ReportStackTraceIfError call for that target signals the event and replaces the entry with
 * its own stack trace and the given thread id. GetBlockingStackTrace waits for that entry, then
 * consumes and returns it.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;

namespace PelnoZa.Client.Common
{
	#region Exceptions

	[Serializable]
	public class LockTimeoutException : Exception
	{
		/// <summary>
		/// Guarded by locking on itself; each value is either a waiting event or a captured
		/// stack-trace and thread-id tuple.
		/// </summary>
		private static readonly Hashtable _lockers = new Hashtable();
		private readonly object _lockTarget;
		private StackTrace stackTrace;
		private int threadId;

		public LockTimeoutException(Object lockTarget) :
			base(
				"A timeout waiting to obtain lock.  Obtain the blocking stack trace by calling GetBlockingStackTrace() on this exception.")
		{
			lock (_lockers)
				_lockers[lockTarget] = new ManualResetEvent(false);
			_lockTarget = lockTarget;
		}

		public static void ReportStackTraceIfError(Object lockTarget, int owningThreadId)
		{
			lock (_lockers)
				if (_lockers.ContainsKey(lockTarget))
				{
					if (_lockers[lockTarget] is ManualResetEvent)
						((ManualResetEvent) _lockers[lockTarget]).Set();
					_lockers[lockTarget] = new Tuple<StackTrace, int>(new StackTrace(), owningThreadId);
				}
		}

		public StackTrace GetBlockingStackTrace(int timeout)
		{
			if (timeout < 0)
				throw new InvalidOperationException(
					"Timeout must be greater than 0 in order to obtain passge.  Timeout should be at least 1 greater than existing timeout.");
			ManualResetEvent mr;
			lock (_lockers)
				mr = _lockers[_lockTarget] as ManualResetEvent;

			// A zero timeout skips waiting and only picks up a trace already reported; the entry
			// is removed once read, so a later call returns the cached field.
			if (timeout > 0 && mr != null)
				mr.WaitOne(timeout, false);

			lock (_lockers)
			{
				if (_lockers[_lockTarget] is Tuple<StackTrace, int> t)
				{
					stackTrace = t.Item1;
					threadId = t.Item2;
					_lockers.Remove(_lockTarget);
				}
			}

			return stackTrace;
		}

		public override String ToString()
		{
			var s = base.ToString();
			if (stackTrace != null)
				s += $"\r\nBlocking Thread Id: {threadId}\r\n\r\n{stackTrace}";
			return s;
		}
	}

	#endregion Exceptions
}
