/*
 * Runs a Telnet session over a SOLNOTECTcp connection and turns the server's output into a text
 * buffer that callers search with regular expressions. Connect resets the buffer and the options
 * filter, then links a new socket whose receive and disconnect callbacks are OnReceive and
 * OnLinkGone. OnReceive runs bytes through the options filter, appends the cooked text under
 * bufferLock, wakes waiters, and sends any negotiation replies back. ExpectMatch waits on that
 * same monitor until a pattern matches or the deadline passes, consuming text through the match;
 * Login loops over it to answer prompts. Disconnect and OnLinkGone set closed and wake every
 * waiter, so a blocked Expect returns null at once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Crestron.SimplSharp;

/// <summary>Telnet session client built on <see cref="SOLNOTECTcp"/>.
/// Option negotiation is handled by <see cref="SOLNOTECTelnetOptions"/>; its replies
/// are sent back on the same connection. Expect/Login read from a text buffer fed
/// by this class's own receive callback.</summary>
namespace SOLNOTEC.Support {
public class SOLNOTECTelnet : IDisposable {
	/// <summary>Console trace output.</summary>
	public Action<string> onConsole;

	/// <summary>Internal errors; never throws out of a telnet callback.</summary>
	public Action<string, Exception> onException;
	private SOLNOTECTcp tcp;
	private string lineEnd = "\r\n";
	/// <summary>
	/// These are inserted into Login's pattern as raw regex, so any special characters must already
	/// be escaped. Dropping the first letter lets "Login:" and "login:" both match.
	/// </summary>
	private string userPrompt = "ogin:";
	private string passwordPrompt = "assword:";
	private string refusedText = "Connection refused";

	/// <summary>Owning lock: the text buffer and the waiters over it.</summary>
	private readonly object bufferLock = new object();

	/// <summary>The unconsumed server text; under <see cref="bufferLock"/>.</summary>
	private readonly StringBuilder buffer = new StringBuilder();
	/// <summary>
	/// Starts true, so isConnected is false before Connect. Volatile because isConnected reads it
	/// without the lock.
	/// </summary>
	private volatile bool closed = true;
	/// <summary>
	/// One instance serves every connection; Connect resets its state each time.
	/// </summary>
	private SOLNOTECTelnetOptions options = new SOLNOTECTelnetOptions();

	/// <summary>SOLNOTECTelnet constructor.</summary>
	public SOLNOTECTelnet() {}

	/// <summary>Text appended by Write (telnet command line end).</summary>
	public string LineEnd {
		get { return lineEnd; }
		set { lineEnd = value; }
	}

	/// <summary>Regex matched by Login while waiting for the username prompt.</summary>
	public string UserPrompt {
		get { return userPrompt; }
		set { userPrompt = value; }
	}

	/// <summary>Regex matched by Login while waiting for the password prompt.</summary>
	public string PasswordPrompt {
		get { return passwordPrompt; }
		set { passwordPrompt = value; }
	}

	/// <summary>Regex matched by Login as a login rejection.</summary>
	public string RefusedText {
		get { return refusedText; }
		set { refusedText = value; }
	}

	/// <summary>True after a successful Connect;
	/// stays false once Disconnect ran.</summary>
	public bool isConnected {
		get {
			SOLNOTECTcp current = tcp;
			// All three must hold; closed covers the window after the link dropped or Disconnect
			// ran.
			return current != null && current.isConnected && !closed;
		}
	}

	/// <summary>Install or replace the console delegate - here, on the owned
	/// options and on the live socket.</summary>
	public void setConsole(Action<string> console) {
		onConsole = console;
		onConsole?.Invoke("SOLNOTECTelnet.setConsole");
		options.onConsole = console;
		SOLNOTECTcp current = tcp;
		if (current != null)
			current.onConsole = console;
	}

	/// <summary>Open the socket and start the session.
	/// Returns true once the channel is up.</summary>
	public bool Connect(string host, int port, int timeoutSeconds) {
		onConsole?.Invoke(string.Format("SOLNOTECTelnet.Connect[{0}:{1}]", host, port));
		try {
			// Releases any previous socket and wakes waiters still blocked on the old session.
			Disconnect();
			// Reset happens under the same lock OnReceive holds while filtering, so it cannot
			// interleave with a filter pass.
			lock (bufferLock) {
				buffer.Clear();
				options.onConsole = onConsole;
				options.Reset();
			}
			var connection = new SOLNOTECTcp {
				onConsole = onConsole,
				onException = onException,
				onRx = OnReceive,
				onDisconnected = OnLinkGone,
				traceRx = false,
				autoReconnect = false,
				connectTimeout = Math.Max(1, timeoutSeconds),
			};
			// Both fields are set before Link, so data that arrives while linking is already
			// buffered.
			tcp = connection;
			closed = false;
			// On a failed link, Disconnect tears the new socket down and leaves closed set.
			if (connection.Link(host, port, true) && connection.isConnected)
				return true;
			Disconnect();
		} catch (Exception e) {
			onException?.Invoke("SOLNOTECTelnet.Connect", e);
		}
		return false;
	}

	/// <summary>Detect the login exchange: answer the username prompt with username
	/// and the password prompt with password, then classify
	/// LoggedIn/Refused/NoAnswer within timeoutMs.</summary>
	public SOLNOTECTelnetLogin Login(string username, string password, string loggedIn, int timeoutMs) {
		onConsole?.Invoke("SOLNOTECTelnet.Login:user=" + username + ",pass=" + (string.IsNullOrEmpty(password) ? string.Empty : "***") + ",in=" + loggedIn);
		try {
			// A single alternation with named groups: the earliest match in the buffer wins, and
			// at the same position the first listed group wins. For example, buffered "Password:"
			// fills the pass group.
			string pattern = "(?<user>" + UserPrompt + ")|(?<pass>" + PasswordPrompt + ")|(?<ok>"
				+ loggedIn
				+ ")|(?<refused>" + RefusedText + ")"; // groups: user/pass prompt, loggedIn, refused
			DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
			bool passwordSent = false;
			while (true) {
				// Each wait gets only the time left, so the whole exchange stays within timeoutMs.
				// With 5000 ms and a user prompt after 1200 ms, the next wait gets about 3800.
				int remaining = (int) (deadline - DateTime.UtcNow).TotalMilliseconds;
				if (remaining <= 0)
					break;
				if (ExpectMatch(pattern, remaining, out Match match) == null)
					break; // expect/closed failure
				if (match.Groups["ok"].Success)
					return SOLNOTECTelnetLogin.LoggedIn;
				// A refusal before the password, such as banner text, is consumed and skipped.
				if (match.Groups["refused"].Success) {
					// Before the password is sent a refusal text is ignored.
					if (passwordSent)
						return SOLNOTECTelnetLogin.Refused;
					continue;
				}
				// Any user or password prompt after the password counts as a re-prompt. A 500 ms
				// probe then looks for the logged-in or refused text, and if neither appears the
				// result is Refused.
				if (passwordSent) {
					// A further prompt after the password: a short probe decides.
					Match probe;
					return ExpectMatch("(?<ok>"
						+ loggedIn + ")|(?<refused>" + RefusedText + ")", 500, out probe) != null
						&& probe.Groups["ok"].Success
						? SOLNOTECTelnetLogin.LoggedIn
						: SOLNOTECTelnetLogin.Refused;
				}
				// The username is written on every user prompt; passwordSent is set only once the
				// password goes out.
				if (match.Groups["user"].Success)
					Write(username ?? string.Empty);
				else {
					passwordSent = true;
					Write(password ?? string.Empty, true);
				}
			}
			onConsole?.Invoke("SOLNOTECTelnet.Login>timedout/");
		} catch (Exception e) {
			onException?.Invoke("SOLNOTECTelnet.Login", e);
		}
		// Reached on timeout, on a closed connection, or on an exception.
		return SOLNOTECTelnetLogin.NoAnswer;
	}

	/// <summary>Send one line (LineEnd appended, IAC bytes escaped); a secret line is traced as ***.</summary>
	public bool Write(string line, bool secret = false) {
		onConsole?.Invoke("SOLNOTECTelnet.Write>" + (secret ? "***" : line));
		try {
			SOLNOTECTcp current = tcp;
			if (current == null || !isConnected)
				return false;
			// LineEnd is appended before escaping, and every 0xFF byte is doubled so the server
			// reads it as data, not as a command.
			byte[] data = SOLNOTECTelnetOptions.Escape(Encoding.UTF8.GetBytes(line + LineEnd));
			return current.TxSend(data);
		} catch (Exception e) {
			onException?.Invoke("SOLNOTECTelnet.Write", e);
		}
		return false;
	}

	/// <summary>Block up to timeoutMs until the buffered server text matches the
	/// regex; returns the text through the match (the rest is kept for the next
	/// call) or null on timeout/closed connection.</summary>
	public string Expect(string pattern, int timeoutMs) {
		onConsole?.Invoke(string.Format("SOLNOTECTelnet.Expect[{0}] timeoutMs={1}", pattern, timeoutMs));
		return ExpectMatch(pattern, timeoutMs, out _);
	}

	/// <summary>Regex engine behind Expect/Login: matches against the current
	/// buffer, then waits on the buffer monitor, re-checking up to the deadline.
	/// On success the consumed prefix is removed and the match is handed out.</summary>
	private string ExpectMatch(string pattern, int timeoutMs, out Match result) {
		onConsole?.Invoke(string.Format("SOLNOTECTelnet.ExpectMatch timeoutMs={0}", timeoutMs));
		result = null;
		try {
			// Compiled on every call; an invalid pattern throws here and is reported, and the
			// method returns null.
			Regex regex = new Regex(pattern);
			DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
			lock (bufferLock) {
				while (true) {
					// The whole buffer is searched on each wake, and the text before the match is
					// consumed too. With "banner\nlogin: " and pattern "ogin:", it returns
					// "banner\nlogin:" and keeps " ".
					string text = buffer.ToString();
					Match match = regex.Match(text);
					if (match.Success) {
						string matched = text.Substring(0, match.Index + match.Length);
						buffer.Remove(0, match.Index + match.Length);
						result = match;
						onConsole?.Invoke("SOLNOTECTelnet.ExpectMatch>matched:" + matched);
						return matched;
					}
					int remaining = (int) (deadline - DateTime.UtcNow).TotalMilliseconds;
					// Checked only after a failed match, so text buffered before the close can
					// still match.
					if (remaining <= 0 || closed)
						break;
					// Wait releases the lock so OnReceive can append. On a pulse or timeout the
					// loop matches again.
					Monitor.Wait(bufferLock, remaining);
				}
			}
			onConsole?.Invoke("SOLNOTECTelnet.ExpectMatch>" + (closed ? "Connection closed" : "timedout"));
		} catch (Exception e) {
			onException?.Invoke("SOLNOTECTelnet.ExpectMatch", e);
		}
		return null;
	}

	/// <summary>Drain (and clear) everything currently buffered from the server.</summary>
	public string Read() {
		onConsole?.Invoke("SOLNOTECTelnet.Read");
		// Consumes everything; a later Expect sees only text that arrives afterwards.
		lock (bufferLock) {
			string text = buffer.ToString();
			buffer.Clear();
			return text;
		}
	}

	/// <summary>Drop the session and the socket.</summary>
	public void Disconnect() {
		onConsole?.Invoke("SOLNOTECTelnet.Disconnect");
		try {
			SOLNOTECTcp current = tcp;
			tcp = null;
			if (current != null) {
				// The callbacks are detached first, so a late disconnect from the old socket
				// cannot mark a newer session closed.
				current.onDisconnected = null;
				current.onRx = null;
				current.UnLink();
				current.Dispose();
			}
			lock (bufferLock) {
				// The flag is set and pulsed under the lock, so a waiter cannot miss it between
				// its check and its Wait.
				closed = true;
				Monitor.PulseAll(bufferLock);
			}
		} catch (Exception e) {
			onException?.Invoke("SOLNOTECTelnet.Disconnect", e);
		}
	}

	/// <summary>IDisposable shutdown: drops the session.</summary>
	public void Dispose() {
		onConsole?.Invoke("SOLNOTECTelnet.Dispose");
		Disconnect();
	}

	/// <summary>The session's socket reported its connection gone.</summary>
	private void OnLinkGone() {
		onConsole?.Invoke("SOLNOTECTelnet.OnLinkGone");
		lock (bufferLock) {
			closed = true;
			Monitor.PulseAll(bufferLock);
		}
	}

	/// <summary>One receive: console trace, negotiation filter, then the text buffer.</summary>
	private void OnReceive(byte[] data) {
		onConsole?.Invoke(string.Format("SOLNOTECTelnet.OnReceive>rxLength={0}", data?.Length));
		try {
			StringBuilder text = new StringBuilder();
			byte[] replies;
			lock (bufferLock) {
				// The filter keeps state between calls and has no lock of its own; here it runs
				// under bufferLock, the same lock Connect uses for Reset.
				foreach (byte value in options.Filter(data, out replies)) {
					switch (value) {
						case 0x00:
						case 0x0D: // NUL and CR are dropped
							break;
						default:
							// Each byte becomes the char of the same code (0 to 255), so the text
							// is taken byte by byte rather than decoded as UTF-8.
							text.Append((char) value);
							break;
					}
				}
				if (text.Length > 0) {
					buffer.Append(text.ToString());
					Monitor.PulseAll(bufferLock);
				}
			}
			// Replies go out after the lock is released; Filter always assigns this array, so it
			// is never null.
			if (replies.Length != 0)
				tcp?.TxSend(replies);
		} catch (Exception x) {
			onException?.Invoke("SOLNOTECTelnet.OnReceive>rx", x);
		}
	}
}
}
