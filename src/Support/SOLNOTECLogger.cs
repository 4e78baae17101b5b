/*
 * Debug log: while started, each message is stamped with the time and handed to displayMessage.
 */
using System;
using System.Globalization;

namespace SOLNOTEC.Support {
public class SOLNOTECLogger {
	public Action<string> displayMessage;
	private volatile bool running;

	public void Start() { running = true; }

	public void Stop() { running = false; }

	public void Log(string message) {
		if (running)
			displayMessage?.Invoke(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message);
	}
}
}
