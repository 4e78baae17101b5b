/*
 * Accepts TCP connections on one IPv4 port and hands each client's received bytes to the owner's
 * delegates. Link binds the port and starts a background accept thread. For each new socket,
 * AcceptLoop records it in the endpoint map under the shared lock, closes the earlier clients
 * unless multiClient is set, and starts a reader thread running ClientLoop. ClientLoop checks that
 * its socket is still the mapped one before announcing it, reads until the peer closes, and
 * removes its own entry on the way out. UnLink clears the listening flag and empties the map
 * first, then stops the listener and closes sockets outside the lock, which unblocks the waiting
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Crestron.SimplSharp;

/// <summary>Single-port TCP listener (the server counterpart of <see cref="SOLNOTECTcp"/>).
/// It binds and listens, runs an accept loop, and passes raw byte RX/TX per client,
/// with no line framing and no retry policy. Unless <see cref="multiClient"/> is set,
/// only the newest client is kept. TCP only and IPv4-bound.</summary>
namespace SOLNOTEC.Support {
public class SOLNOTECTcpListener : IDisposable {
	/// <summary>Console trace output.</summary>
	public Action<string> onConsole;

	/// <summary>Internal errors; never throws out of a listener callback.</summary>
	public Action<string, Exception> onException;

	/// <summary>Bind/listen failed (port in use, no adapter bound...).</summary>
	public Action<Exception> onInvalidAddress;

	/// <summary>Raw RX from any connected client.</summary>
	public Action<byte[]> onRx;

	/// <summary>Trimmed RX string from any connected client.</summary>
	public Action<string> onRxTrim;

	/// <summary>Raw RX tagged with the sending client's endpoint.</summary>
	public Action<IPEndPoint, byte[]> onClientRx;

	/// <summary>Event: listener is bound and accepting.</summary>
	public Action onConnected;

	/// <summary>Event: UnLinked (after a successful Link).</summary>
	public Action onDisconnected;

	/// <summary>Event: a client connected.</summary>
	public Action<IPEndPoint> onClientConnected;

	/// <summary>Event: a specific client lost its connection.</summary>
	public Action<IPEndPoint> onClientDisconnected;

	/// <summary>Event: reconnecting.</summary>
	public Action onReconnecting;

	/// <summary>Event: reconnected.</summary>
	public Action onReconnected;

	private int port;
	private TcpListener listener;
	/// <summary>
	/// Touched only by Link and UnLink, not under the lock; UnLink joins and clears it.
	/// </summary>
	private Thread acceptThread;
	/// <summary>
	/// Volatile because the accept and reader threads poll it without the lock. UnLink clears it
	/// before closing sockets, so the errors those closes cause are treated as a normal stop.
	/// </summary>
	private volatile bool listening;
	/// <summary>
	/// AcceptLoop reads this at each accept and ClientLoop reads it at exit. Changing it while
	/// clients are connected only affects later accepts and how disconnects are reported.
	/// </summary>
	private bool keepAllClients;

	/// <summary>Owning lock: the listener slot and the client map are only touched under it.</summary>
	private readonly object sync = new object();

	/// <summary>Remote endpoint -> socket; written only under <see cref="sync"/>.</summary>
	private readonly Dictionary<IPEndPoint, TcpClient> clientMap = new Dictionary<IPEndPoint, TcpClient>();

	private bool traceEnabled = true;
	/// <summary>
	/// Send clamps this to at least 1 second and multiplies by 1000: 10 gives 10000 ms, and 0 or a
	/// negative value gives 1000 ms.
	/// </summary>
	private int writeTimeoutSeconds = 10;

	/// <summary>SOLNOTECTcpListener constructor.</summary>
	public SOLNOTECTcpListener() {}

	/// <summary>True while bound and accepting.</summary>
	public bool isLinked {
		get { return listening; }
	}

	/// <summary>Echo each received message to the console.</summary>
	public bool traceRx {
		get { return traceEnabled; }
		set { traceEnabled = value; }
	}

	/// <summary>Keep every client instead of only the newest (only the newest by default).</summary>
	public bool multiClient {
		get { return keepAllClients; }
		set { keepAllClients = value; }
	}

	/// <summary>Send-side write timeout in seconds.</summary>
	public int writeTimeout {
		get { return writeTimeoutSeconds; }
		set { writeTimeoutSeconds = value; }
	}

	/// <summary>Snapshot of the currently connected endpoints (copy; safe to enumerate).</summary>
	public List<IPEndPoint> clients {
		get {
			lock (sync) {
				// The copy is taken under the lock, so callers can enumerate it while reader
				// threads add and remove entries.
				return new List<IPEndPoint>(clientMap.Keys);
			}
		}
	}

	/// <summary>Bind 0.0.0.0:ipPort and start the accept loop on its own thread.
	/// Re-linking closes any prior socket first.</summary>
	public bool Link(int ipPort) {
		onConsole?.Invoke(string.Format("SOLNOTECTcpListener[{0}].Link, multiClient={1}", ipPort, multiClient));
		// Tearing down first means a repeated Link never leaves two listeners or two accept
		// threads. It also fires onDisconnected if the previous link was listening.
		UnLink();
		TcpListener newListener = null;
		try {
			port = ipPort;
			newListener = new TcpListener(IPAddress.Any, port);
			// Start binds the port; a port already in use surfaces here as the SocketException
			// routed to onInvalidAddress.
			newListener.Start();
			lock (sync) {
				listener = newListener;
			}
			// Set before the thread starts, because AcceptLoop exits at once if it sees false.
			listening = true;
			acceptThread = new Thread(AcceptLoop) {IsBackground = true, Name = string.Format("SOLNOTECTcpListener:{0}", port)};
			acceptThread.Start();
			onConsole?.Invoke(string.Format("SOLNOTECTcpListener[{0}].Link>accepting", port));
			// A throwing onConnected handler is reported through onException, and Link still
			// returns true.
			SafeFire(onConnected, "SOLNOTECTcpListener.onConnected");
			return true;
		} catch (SocketException e) {
			// Failure resets the listener slot and flag, so isLinked reads false and a later
			// UnLink finds nothing to stop.
			try {
				newListener?.Stop();
			} catch {}
			lock (sync) {
				listener = null;
			}
			listening = false;
			onInvalidAddress?.Invoke(e);
			return false;
		} catch (Exception e) {
			try {
				newListener?.Stop();
			} catch {}
			lock (sync) {
				listener = null;
			}
			listening = false;
			onException?.Invoke("SOLNOTECTcpListener.Link", e);
			return false;
		}
	}

	/// <summary>Send one buffer to a specific connected client. Returns false on an
	/// unknown endpoint or a send failure (the failed client is closed).</summary>
	public bool Send(IPEndPoint client, byte[] data) {
		onConsole?.Invoke(string.Format("SOLNOTECTcpListener.Send[{0}], length={1}", client, data == null ? 0 : data.Length));
		if (client == null || data == null)
			return false;
		TcpClient target;
		// The map lookup holds the shared lock only briefly. The write then locks the socket
		// itself, so concurrent sends to one client do not interleave, and sends to different
		// clients do not block each other.
		lock (sync) {
			clientMap.TryGetValue(client, out target);
		}
		if (target == null)
			return false;
		lock (target) {
			try {
				var stream = target.GetStream();
				stream.WriteTimeout = Math.Max(1, writeTimeout) * 1000;
				stream.Write(data, 0, data.Length);
				stream.Flush();
				return true;
			} catch (Exception e) {
				onConsole?.Invoke(string.Format("SOLNOTECTcpListener.Send[{0}]>failure:{1}", client, e.Message));
				try {
					// The map entry is left in place; the client's reader thread fails on the
					// closed socket and removes it.
					target.Close();
				} catch {}
				return false;
			}
		}
	}

	/// <summary>Drop one connected client (its reader loop ends).</summary>
	public void Close(IPEndPoint client) {
		onConsole?.Invoke(string.Format("SOLNOTECTcpListener.Close[{0}]", client));
		if (client == null)
			return;
		TcpClient target;
		lock (sync) {
			clientMap.TryGetValue(client, out target);
		}
		try {
			// An unknown endpoint is a no-op. The map entry is removed later by that client's
			// ClientLoop, not here.
			target?.Close();
		} catch {}
	}

	/// <summary>IDisposable shutdown: stops listening.</summary>
	public void Dispose() {
		UnLink();
	}

	/// <summary>Stop listening, close the listener and every client, and join the
	/// accept thread. A client's blocked reader unblocks when its socket closes.
	/// Fires <see cref="onDisconnected"/> only if it had actually been listening.</summary>
	public void UnLink() {
		// Captured before clearing: only a transition out of listening fires onDisconnected, so a
		// second UnLink, or one after a failed Link, is silent.
		bool wasListening = listening;
		listening = false;
		TcpListener oldListener;
		Thread oldThread;
		List<TcpClient> oldClients;
		// References are swapped out under the lock and closed outside it, so threads waiting on
		// sync are not held up by Close.
		lock (sync) {
			oldListener = listener;
			oldClients = new List<TcpClient>(clientMap.Values);
			listener = null;
			clientMap.Clear();
		}
		// When there is nothing to tear down it returns early, skipping the trace, so Dispose
		// after UnLink is quiet.
		if (oldListener == null && oldClients.Count == 0 && acceptThread == null)
			return;
		onConsole?.Invoke("SOLNOTECTcpListener.UnLink");
		// Stop() unblocks a blocked AcceptTcpClient, so the accept loop exits.
		try {
			oldListener?.Stop();
		} catch {}
		foreach (var client in oldClients) {
			try {
				client.Close();
			} catch {}
		}
		oldThread = acceptThread;
		acceptThread = null;
		// Joining is skipped when UnLink runs on the accept thread itself, because waiting on
		// itself could only run out the timeout.
		if (oldThread != null && oldThread != Thread.CurrentThread) {
			try {
				// The wait is bounded at 3 seconds; on timeout the background thread is left
				// running and only a trace line is written.
				if (!oldThread.Join(TimeSpan.FromSeconds(3))) {
					onConsole?.Invoke("SOLNOTECTcpListener.UnLink>accept loop did not stop");
				}
			} catch (Exception e) {
				onException?.Invoke("SOLNOTECTcpListener.UnLink", e);
			}
		}
		if (wasListening)
			SafeFire(onDisconnected, "SOLNOTECTcpListener.onDisconnected");
	}

	/// <summary>Accept loop: each accepted client gets its own reader thread. Exits
	/// when the listener is stopped (UnLink).</summary>
	private void AcceptLoop() {
		onConsole?.Invoke("SOLNOTECTcpListener.AcceptLoop>enter");
		try {
			while (listening) {
				TcpListener current;
				lock (sync) {
					// The slot is re-read on every pass; null means UnLink has already run.
					current = listener;
				}
				if (current == null)
					break;
				onConsole?.Invoke("SOLNOTECTcpListener.AcceptLoop>wait");
				TcpClient accepted;
				try {
					accepted = current.AcceptTcpClient();
				} catch (ObjectDisposedException) {
					break; // UnLink stopped the listener
				} catch (InvalidOperationException) {
					break; // not started / already stopped
				} catch (SocketException e) {
					// A socket error after UnLink cleared the flag is the expected stop. Otherwise
					// the loop pauses 250 ms and retries, so a repeating error does not spin.
					if (!listening)
						break; // stopped: expected
					onConsole?.Invoke(string.Format("SOLNOTECTcpListener.AcceptLoop>accept failure code={0}", e.SocketErrorCode));
					Thread.Sleep(250); // transient: back off, keep accepting
					continue;
				}
				IPEndPoint remote = null;
				try {
					remote = accepted.Client?.RemoteEndPoint as IPEndPoint;
				} catch {}
				if (remote == null) {
					// No usable remote endpoint (already dead): nothing to key on.
					try {
						accepted.Close();
					} catch {}
					continue;
				}
				List<TcpClient> replaced = new List<TcpClient>();
				bool stopped;
				// The decision is made under the lock. If a stop arrived since the loop check, the
				// new socket is closed rather than stored in a map UnLink has already emptied.
				lock (sync) {
					stopped = !listening;
					// Single-client mode replaces every client: with A connected and B arriving, A
					// is closed and the map holds only B. Multi-client mode replaces only a socket
					// with the same address and port.
					if (!multiClient || stopped) {
						replaced.AddRange(clientMap.Values);
						clientMap.Clear();
					} else if (clientMap.TryGetValue(remote, out var previous)) {
						replaced.Add(previous); // same endpoint reconnecting: replace below
					}
					if (!stopped)
						clientMap[remote] = accepted;
				}
				// These are closed outside the lock; their reader threads then exit and find the
				// map no longer holds them.
				foreach (var old in replaced) {
					try {
						old.Close();
					} catch {}
				}
				if (stopped) {
					try {
						accepted.Close();
					} catch {}
					break;
				}
				// One untracked background thread per client; it ends when its socket closes.
				new Thread(() => ClientLoop(accepted, remote)) {IsBackground = true}.Start();
			}
		} catch (ThreadAbortException) {}
		catch (Exception e) {
			onException?.Invoke("SOLNOTECTcpListener.AcceptLoop>enter", e);
		} finally {
			onConsole?.Invoke("SOLNOTECTcpListener.AcceptLoop>exit");
		}
	}

	/// <summary>Per-client reader for one endpoint; ends when its socket closes.</summary>
	private void ClientLoop(TcpClient client, IPEndPoint remote) {
		onConsole?.Invoke(string.Format("SOLNOTECTcpListener.ClientLoop>enter, client={0}", remote));
		// Records that onClientConnected fired, so onClientDisconnected is reported only for
		// clients that were announced.
		bool announced = false;
		try {
			lock (sync) {
				// UnLink or a newer client may have replaced this one between accept and now.
				if (!clientMap.TryGetValue(remote, out var current) || current != client)
					return;
			}
			onConsole?.Invoke(string.Format("SOLNOTECTcpListener.ClientLoop>connected {0}", remote));
			announced = true;
			SafeFire(onClientConnected, remote, "SOLNOTECTcpListener.onClientConnected");
			NetworkStream stream = client.GetStream();
			// The decoder persists across reads, so a UTF-8 sequence split between two reads is
			// completed on the next one. The char array is sized to the maximum a full buffer can
			// decode to.
			byte[] buffer = new byte[10000];
			char[] chars = new char[System.Text.Encoding.UTF8.GetMaxCharCount(buffer.Length)];
			System.Text.Decoder decoder = System.Text.Encoding.UTF8.GetDecoder();
			while (listening) {
				// Blocks until data arrives. Returns 0 when the peer shuts down, and throws once
				// the socket is closed locally; the catches below handle that.
				int count = stream.Read(buffer, 0, buffer.Length);
				if (count == 0)
					break; // peer closed
				if (traceRx)
					onConsole?.Invoke(string.Format("SOLNOTECTcpListener.ClientLoop>rx:{0},client={1}", count, remote));
				// Handler exceptions are caught per read and reported, so a failing delegate does
				// not end the connection.
				try {
					byte[] copy = new byte[count];
					Buffer.BlockCopy(buffer, 0, copy, 0, count); // copy out: the read buffer is reused
					// onRx and onClientRx receive the same array instance.
					onRx?.Invoke(copy);
					onClientRx?.Invoke(remote, copy);
					if (onRxTrim != null) {
						// Decoding happens only when onRxTrim is set. A read holding only the
						// first two bytes of a three-byte character yields 0 chars, so no call is
						// made until the next read completes it.
						int charCount = decoder.GetChars(buffer, 0, count, chars, 0);
						if (charCount > 0)
							onRxTrim(new string(chars, 0, charCount).Trim());
					}
				} catch (Exception x) { onException?.Invoke("SOLNOTECTcpListener.ClientLoop>rx", x); }
			}
		} catch (System.IO.IOException e) {
			// After UnLink these errors are the expected result of closing the socket, so they are
			// reported only while still listening.
			if (listening)
				onConsole?.Invoke("SOLNOTECTcpListener.ClientLoop>receive ended:" + e.Message);
		} catch (SocketException e) {
			if (listening)
				onConsole?.Invoke(string.Format("SOLNOTECTcpListener.ClientLoop>receive ended, code={0}", e.SocketErrorCode));
		} catch (ObjectDisposedException) {}
		catch (Exception e) {
			if (listening)
				onException?.Invoke("SOLNOTECTcpListener.ClientLoop", e);
		} finally {
			// Remove only if the map still holds THIS socket (a same-endpoint
			// reconnect may already have replaced it).
			bool removed = false;
			lock (sync) {
				if (clientMap.TryGetValue(remote, out var current) && current == client) {
					clientMap.Remove(remote);
					removed = true;
				}
			}
			try {
				client.Close();
			} catch {}
			// In single-client mode a replaced or UnLinked client is still reported, even though
			// its entry is already gone. In multi-client mode a socket whose entry was taken by a
			// same-endpoint reconnect, or cleared by UnLink, reports nothing.
			if (announced && (removed || !multiClient)) {
				onConsole?.Invoke(string.Format("SOLNOTECTcpListener.ClientLoop>disconnect {0}", remote));
				SafeFire(onClientDisconnected, remote, "SOLNOTECTcpListener.onClientDisconnected");
			}
		}
	}

	/// <summary>Invoke a handler, reporting any exception it throws.</summary>
	private void SafeFire(Action handler, string source) {
		if (handler == null)
			return;
		try {
			handler.Invoke();
		} catch (Exception e) {
			onException?.Invoke(source, e);
		}
	}

	/// <summary>Invoke a per-client handler, reporting any exception it throws.</summary>
	private void SafeFire(Action<IPEndPoint> handler, IPEndPoint endPoint, string source) {
		if (handler == null)
			return;
		try {
			handler.Invoke(endPoint);
		} catch (Exception e) {
			onException?.Invoke(source, e);
		}
	}
}
}
