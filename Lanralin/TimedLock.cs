/*
 * Wraps Monitor.TryEnter in a disposable object so that a using block releases the lock. If the
 * lock is not taken within the timeout, which is 60 seconds by default, LockTimeoutException is
 * thrown.
 */
using System;
using System.Threading;



namespace Lanralin
{
    public class TimedLock : IDisposable
    {
	//===========================================
	public static TimedLock Lock(object o)
	//===========================================
	{
		return Lock(o, TimeSpan.FromSeconds(60));
	}

	//===========================================
	public static TimedLock Lock(object o, TimeSpan timeout)
	//===========================================
	{
		TimedLock tl = new TimedLock(o);
		if (!Monitor.TryEnter(o, timeout))
		{
			GC.SuppressFinalize(tl);
			throw new LockTimeoutException(o);
		}
		return tl;
	}

	//===========================================
	private TimedLock(object o)
	//===========================================
	{
		target = o;
	}

	//===========================================
	public void Dispose()
	//===========================================
	{
		// Monitor.Exit must run on the thread that took the lock, so dispose on that same thread.
		Monitor.Exit(target);
		GC.SuppressFinalize(this);
	}

	//===========================================
	~TimedLock()
	//===========================================
	{
		if (Environment.HasShutdownStarted) return;
	}

	private object target;
    }

}
