/*
 * TCP client (the client counterpart of SOLNOTECTcpListener). Link connects within
 * connectTimeout seconds and starts a reader thread that hands each received buffer to onRx;
 * when the peer closes, onDisconnected is raised and, with autoReconnect, the link is tried
 * again every five seconds until UnLink.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support {
public class SOLNOTECTcp : IDisposable {
	public Action<string> onConsole;
	public Action<string, Exception> onException;
	public Action<byte[]> onRx;
	public Action onDisconnected;
	public bool traceRx = true;
	public bool autoReconnect = true;
	/// <summary>Seconds that Link waits for the connection.</summary>
	public int connectTimeout = 10;

	private readonly object sync = new object();
	private TcpClient client;
	private volatile bool linked;
	private string host;
	private int port;

	public bool isConnected {
		get {
			TcpClient current = client;
			return current != null && current.Connected;
		}
	}

	/// <summary>Connects to host:port. With wait set, returns whether the connection is up;
	/// otherwise connects on a background thread and returns true.</summary>
	public bool Link(string host, int port, bool wait) {
		onConsole?.Invoke(string.Format("SOLNOTECTcp.Link[{0}:{1}]", host, port));
		UnLink();
		this.host = host;
		this.port = port;
		linked = true;
		if (wait)
			return Connect();
		new Thread(() => Connect()) { IsBackground = true }.Start();
		return true;
	}

	private bool Connect() {
		var candidate = new TcpClient();
		try {
			if (!candidate.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(Math.Max(1, connectTimeout))) || !linked)
				throw new TimeoutException("no connection within " + connectTimeout + " s");
		} catch (Exception e) {
			candidate.Dispose();
			onConsole?.Invoke("SOLNOTECTcp.Link>failure:" + (e.InnerException ?? e).Message);
			Retry();
			return false;
		}
		lock (sync)
			client = candidate;
		new Thread(() => ReadLoop(candidate)) { IsBackground = true, Name = "SOLNOTECTcp:" + port }.Start();
		return true;
	}

	private void Retry() {
		if (!autoReconnect || !linked)
			return;
		new SOLNOTECTimer(() => { if (linked && !isConnected) Connect(); }, 5, false, false);
	}

	private void ReadLoop(TcpClient current) {
		byte[] buffer = new byte[4096];
		try {
			NetworkStream stream = current.GetStream();
			int count;
			while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) {
				if (traceRx)
					onConsole?.Invoke("SOLNOTECTcp>rx:" + count);
				byte[] copy = new byte[count];
				Buffer.BlockCopy(buffer, 0, copy, 0, count);
				try {
					onRx?.Invoke(copy);
				} catch (Exception e) {
					onException?.Invoke("SOLNOTECTcp.onRx", e);
				}
			}
		} catch (Exception e) when (e is System.IO.IOException || e is ObjectDisposedException || e is SocketException) {
		}
		lock (sync) {
			if (client != current)
				return;
			client = null;
		}
		current.Dispose();
		onDisconnected?.Invoke();
		Retry();
	}

	public bool TxSend(byte[] data) {
		TcpClient current = client;
		if (current == null || data == null)
			return false;
		try {
			lock (current) {
				current.GetStream().Write(data, 0, data.Length);
			}
			return true;
		} catch (Exception e) {
			onConsole?.Invoke("SOLNOTECTcp.TxSend>failure:" + e.Message);
			return false;
		}
	}

	public void UnLink() {
		linked = false;
		TcpClient current;
		lock (sync) {
			current = client;
			client = null;
		}
		current?.Dispose();
	}

	public void Dispose() { UnLink(); }
}

/// <summary>How a Telnet login ended.</summary>
public enum SOLNOTECTelnetLogin { LoggedIn, Refused, NoAnswer }
}
