/*
 * Calls onTimedout every interval on its own background thread, one call at a time. PollNow asks
 * for the next call at once. For a unit link, Succeeded keeps the normal interval and Failed
 * falls back to the retry interval until the next success. Dispose ends the thread.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support {
public class SOLNOTECPolling : IDisposable {
	/// <summary>Per-thread value that timers and polls carry onto the threads they call back on.</summary>
	[ThreadStatic] public static object ambient;

	public Action<string> onConsole;
	public Action<string, Exception> onException;
	public Action onTimedout;
	/// <summary>Runs the poll thread below normal priority.</summary>
	public bool lowPriority = true;

	private readonly AutoResetEvent wake = new AutoResetEvent(false);
	private readonly object capturedAmbient = ambient;
	private volatile bool disposed;
	private volatile int intervalSeconds;
	private int normalSeconds;
	private int retrySeconds;
	private Thread thread;

	/// <summary>A poll that calls update every seconds while the link is up, and every
	/// max(seconds, retrySeconds) while it is down (also from the start when linked is false).</summary>
	public static SOLNOTECPolling forLink(bool linked, int seconds, Action update, int retrySeconds, Action<string> console, Action<string, Exception> exception) {
		var polling = new SOLNOTECPolling { onConsole = console, onException = exception, onTimedout = update };
		polling.normalSeconds = Math.Max(1, seconds);
		polling.retrySeconds = Math.Max(polling.normalSeconds, retrySeconds);
		polling.Start(linked ? polling.normalSeconds : polling.retrySeconds);
		return polling;
	}

	public void Start(int seconds) {
		onConsole?.Invoke("SOLNOTECPolling.Start seconds=" + seconds);
		intervalSeconds = Math.Max(1, seconds);
		if (normalSeconds == 0)
			normalSeconds = retrySeconds = intervalSeconds;
		if (thread != null || disposed)
			return;
		thread = new Thread(Run) { IsBackground = true, Name = "SOLNOTECPolling", Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal };
		thread.Start();
	}

	public void Succeeded() { intervalSeconds = normalSeconds; }

	public void Failed() { intervalSeconds = retrySeconds; }

	public void PollNow() {
		onConsole?.Invoke("SOLNOTECPolling.PollNow");
		if (!disposed)
			wake.Set();
	}

	public void Dispose() {
		if (disposed)
			return;
		disposed = true;
		wake.Set();
	}

	private void Run() {
		ambient = capturedAmbient;
		while (!disposed) {
			wake.WaitOne(TimeSpan.FromSeconds(intervalSeconds));
			if (disposed)
				break;
			try {
				onTimedout?.Invoke();
			} catch (Exception e) {
				onException?.Invoke("SOLNOTECPolling.Timedout", e);
			}
		}
	}
}
}
