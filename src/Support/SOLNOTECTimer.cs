/*
 * Wraps System.Timers.Timer so a callback runs after an interval, once or repeatedly, with
 * SOLNOTECPolling.ambient set to the value it had when the timer was created. Each constructor
 * starts the timer through Start. OnTimerElapsed runs on a pool thread, swaps the captured ambient
 * value in, restores the previous one afterwards, and routes exceptions to onException. Dispose
 * sets a flag that OnTimerElapsed checks, so an elapse that arrives after disposal does nothing.
 */
using System;
using System.Timers;
using Crestron.SimplSharp;

/// <summary>One-shot or periodic timer built on <c>System.Timers.Timer</c>.
/// On elapse it invokes the callback given to the constructor, or
/// <see cref="SOLNOTECTimer.onTimedout"/> when none was given. The elapsed handler
/// runs with the <c>SOLNOTECPolling.ambient</c> value captured at construction,
/// and exceptions are reported through <see cref="SOLNOTECTimer.onException"/>.
/// Stop it with <see cref="SOLNOTECTimer.Dispose"/>.
/// </summary>
namespace SOLNOTEC.Support {
public class SOLNOTECTimer : IDisposable {
	/// <summary>Elapse callback with no arguments.</summary>
	public delegate void onElapsed();

	/// <summary>Fires on elapse when no constructor callback was given.</summary>
	public Action onTimedout;

	public Action<string> onConsole;

	/// <summary>Internal errors; nothing crosses a timer elapse boundary as an exception.</summary>
	public Action<string, Exception> onException;
	private System.Timers.Timer timer;
	private SOLNOTECTimer.onElapsed elapsedCallback;
	private volatile bool disposed;
	/// <summary>
	/// The field initializer reads the ambient value on the constructing thread, before the
	/// constructor body starts the timer.
	/// </summary>
	private readonly object capturedAmbient = SOLNOTECPolling.ambient;

	/// <summary>Construct and start the timer.</summary>
	/// <param name="callback">Callback invoked on elapse</param>
	/// <param name="seconds">Interval in seconds (milliseconds when <paramref name="ms"/> is set)</param>
	/// <param name="autoReset">Repeat instead of firing once</param>
	/// <param name="ms">Use milliseconds instead</param>
	public SOLNOTECTimer(SOLNOTECTimer.onElapsed callback, double seconds, bool autoReset = false, bool ms = false) {
		// Stored before Start, so even a very short interval sees the callback.
		elapsedCallback = callback;
		Start(seconds, autoReset, ms);
	}

	/// <summary>Construct and start the timer; elapse fires <see cref="onTimedout"/>.</summary>
	/// <param name="seconds">Interval in seconds (milliseconds when <paramref name="ms"/> is set)</param>
	/// <param name="autoReset">Repeat instead of firing once</param>
	/// <param name="ms">Use milliseconds instead</param>
	public SOLNOTECTimer(double seconds, bool autoReset = false, bool ms = false) {
		// onTimedout is assigned after construction, so an elapse before that invokes nothing.
		Start(seconds, autoReset, ms);
	}

	/// <summary>Stop and release the timer; idempotent.</summary>
	public void Dispose() {
		if (disposed)
			return;
		// The flag is set before stopping, so an elapse already running on another thread returns
		// early.
		disposed = true;
		onConsole?.Invoke("SOLNOTECTimer.Dispose");
		System.Timers.Timer running = timer;
		timer = null;
		if (running == null)
			return;
		running.Enabled = false;
		running.Dispose();
	}
	private void Start(double interval, bool autoReset, bool ms) {
		// With ms unset, 1.5 becomes 1500 ms; with ms set, 1.5 stays 1.5 ms.
		double milliseconds = ms ? interval : interval * 1000d;
		// Written as !(x > 0) so NaN is also rejected. No timer is created, and Dispose still
		// works.
		if (!(milliseconds > 0d))
			return; // non-positive: no timer
		// Clamped because System.Timers.Timer rejects intervals above Int32.MaxValue.
		if (milliseconds > int.MaxValue)
			milliseconds = int.MaxValue;
		timer = new System.Timers.Timer(milliseconds) {AutoReset = autoReset};
		timer.Elapsed += OnTimerElapsed;
		timer.Enabled = true;
	}
	private void OnTimerElapsed(object sender, ElapsedEventArgs args) {
		if (disposed)
			return; // disposed concurrently: no callback
		// The previous value is restored afterwards because pool threads are reused for other
		// work.
		object previous = SOLNOTECPolling.ambient;
		SOLNOTECPolling.ambient = capturedAmbient;
		try {
			// The constructor callback takes precedence; onTimedout fires only when none was
			// given.
			if (elapsedCallback != null) {
				elapsedCallback.Invoke();
			} else {
				onTimedout?.Invoke();
			}
		} catch (Exception x) {
			onException?.Invoke("SOLNOTECTimer.Elapsed", x);
		} finally {
			SOLNOTECPolling.ambient = previous;
		}
	}
}
}
