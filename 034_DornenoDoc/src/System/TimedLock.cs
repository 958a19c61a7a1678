using System.Threading;

namespace System
{
	/// <summary>
	/// A lock that gives up: using (TimedLock.Lock(o)) { ... } waits at most TIMEOUT_SECONDS for
	/// the monitor of o and throws LockTimeoutException after that, instead of a dead lock.
	/// </summary>
	public struct TimedLock : IDisposable
	{
		private const int TIMEOUT_SECONDS = 30;
		private object m_oTarget;

		public static TimedLock Lock(object o)
		{
			if (!Monitor.TryEnter(o, TimeSpan.FromSeconds(TIMEOUT_SECONDS)))
				throw new LockTimeoutException();
			TimedLock tl = new TimedLock();
			tl.m_oTarget = o;
			return tl;
		}

		public void Dispose()
		{
			if (m_oTarget != null)
			{
				Monitor.Exit(m_oTarget);
				m_oTarget = null;
			}
		}
	}

	public class LockTimeoutException : ApplicationException
	{
		public LockTimeoutException()
			: base("Timeout waiting for lock")
		{
		}
	}
}
