/*
 * Watches whether one file exists in a folder, checking every second, and raises onChanged with
 * the new state when it appears or goes. Start reads the state at once and raises onChanged when
 * the file is already there.
 */
using System;

namespace SOLNOTEC.Support {
public class SOLNOTECFileFlag : IDisposable {
	public Action<string, Exception> onException;
	public Action<bool> onChanged;

	private readonly string folder;
	private readonly string name;
	private SOLNOTECTimer timer;
	private volatile bool set;

	public SOLNOTECFileFlag(string folder, string name) {
		this.folder = folder;
		this.name = name;
	}

	public bool isSet => set;

	public void Start() {
		Check();
		timer = new SOLNOTECTimer(Check, 1, true, false) { onException = onException };
	}

	private void Check() {
		bool now;
		try {
			now = SOLNOTECFile.Exists(folder, name);
		} catch (Exception e) {
			onException?.Invoke("SOLNOTECFileFlag.Check", e);
			return;
		}
		if (now == set)
			return;
		set = now;
		onChanged?.Invoke(now);
	}

	public void Dispose() { timer?.Dispose(); }
}
}
