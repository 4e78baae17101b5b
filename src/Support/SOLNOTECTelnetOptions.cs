/*
 * Separates Telnet commands from the data bytes of a server stream and builds the negotiation
 * answers they call for. Filter runs a small state machine whose state and pending verb persist
 * between calls, so a command split across two receive buffers is still recognised; Reset returns
 * it to plain data. Reply maps each WILL or DO to a three-byte answer, and Escape covers the
 * outbound direction by doubling IAC.
 */
using System;
using System.Collections.Generic;

/// <summary>RFC 854/855 option negotiation filter for <see cref="SOLNOTECTelnet"/>.
///
/// <para>Every IAC command coming from the server is extracted from the byte
/// stream and answered into <see cref="Filter"/>'s out-parameter; the owner
/// sends that buffer back on its connection.</para>
///
/// <para>Refusal policy: WILL echo/suppress-go-ahead answered DO, DO
/// suppress-go-ahead answered WILL; everything else WILL/DO refused with the
/// negative counterpart ("refuseAll" refuses WILL/DO unconditionally).
/// Subnegotiations are skipped.</para>
///
/// <para>This class owns no threads and no locks.</para>
/// </summary>
namespace SOLNOTEC.Support {
public class SOLNOTECTelnetOptions {
	// ---- RFC 854 commands / RFC 855 options & negotiation verbs --------
	public const byte IAC = 0xFF;
	/// <summary>
	/// WILL through DONT are the consecutive values 0xFB to 0xFE, which Filter's range test relies
	/// on.
	/// </summary>
	public const byte DONT = 0xFE;
	public const byte DO = 0xFD;
	public const byte WONT = 0xFC;
	public const byte WILL = 0xFB;
	public const byte SB = 0xFA;
	public const byte SE = 0xF0;
	public const byte ECHO = 0x01;
	public const byte SGA = 0x03;

	/// <summary>Console trace output.</summary>
	public Action<string> onConsole;

	/// <summary>When set, every WILL/DO is refused.</summary>
	private bool refuseAllMode;

	/// <summary>Stream-state machine phase:
	/// 0 data / 1 saw IAC / 2 collecting verb option / 3 subneg body / 4 subneg saw IAC.</summary>
	private int state;

	/// <summary>Pending WILL/WONT/DO/DONT verb while state == 2.</summary>
	private byte verb;

	/// <summary>SOLNOTECTelnetOptions constructor.</summary>
	public SOLNOTECTelnetOptions() {}

	/// <summary>When true every WILL/DO is refused.</summary>
	public bool refuseAll {
		get { return refuseAllMode; }
		set { refuseAllMode = value; }
	}

	/// <summary>Drop any in-flight negotiation state (call per connection).</summary>
	public void Reset() {
		onConsole?.Invoke("SOLNOTECTelnetOptions.Reset");
		// Only the phase is cleared; verb is always overwritten before state 2 reads it.
		state = 0;
	}

	/// <summary>Split a received buffer into cooked data plus the negotiation
	/// replies it implies; replies are empty when the server never negotiated.</summary>
	public byte[] Filter(byte[] data, out byte[] replies) {
		onConsole?.Invoke(string.Format("SOLNOTECTelnetOptions.Filter>length={0}", data?.Length));
		replies = new byte[0];
		if (data == null || data.Length == 0)
			return new byte[0];
		// The shortcut applies only when no command is in progress: if the previous buffer ended
		// after an IAC, even an IAC-free buffer must go through the state machine. The caller gets
		// back the same array it passed in.
		if (state == 0 && Array.IndexOf(data, IAC) < 0)
			return data; // common case: straight through, no allocation
		List<byte> cooked = new List<byte>(data.Length);
		List<byte> answers = new List<byte>();
		foreach (byte value in data) {
			switch (state) {
				case 0:
					if (value == IAC)
						state = 1;
					else
						cooked.Add(value);
					break;
				case 1:
					// IAC IAC is an escaped data byte 0xFF.
					if (value == IAC) {
						cooked.Add(value);
						state = 0;
					} else if (value >= WILL && value <= DONT) {
						verb = value;
						state = 2;
					} else if (value == SB)
						state = 3;
					else
						state = 0;
					break;
				case 2:
					// Trace: FF FB 01 goes to state 1, then state 2 with verb WILL, then option 01
					// produces the reply FF FD 01.
					answers.AddRange(Reply(verb, value));
					state = 0;
					break;
				case 3:
					// Subnegotiation bytes are discarded until IAC SE.
					if (value == IAC)
						state = 4;
					break;
				case 4:
					state = value == SE ? 0 : 3; // IAC SE ends; anything else stays in body
					break;
			}
		}
		replies = answers.ToArray();
		if (replies.Length != 0)
			onConsole?.Invoke(string.Format("SOLNOTECTelnetOptions.Filter>negotiation:{0} replies", replies.Length / 3));
		return cooked.ToArray();
	}

	/// <summary>Double any IAC bytes in outbound data.</summary>
	public static byte[] Escape(byte[] data) {
		if (data == null || Array.IndexOf(data, IAC) < 0)
			return data;
		List<byte> escaped = new List<byte>(data.Length + 4);
		foreach (byte value in data) {
			escaped.Add(value);
			if (value == IAC)
				escaped.Add(IAC);
		}
		return escaped.ToArray();
	}

	/// <summary>One reply triplet for a server verb: WILL ECHO/SGA is answered DO
	/// and DO SGA is answered WILL (unless refuseAll); other WILL/DO are refused.
	/// WONT and DONT are answered with nothing.</summary>
	private byte[] Reply(byte command, byte option) {
		switch (command) {
			case WILL:
				// This reads as refuseAll || (option not ECHO and not SGA). WILL 0x18 gets DONT,
				// and WILL SGA gets DO unless refuseAll is set.
				return new byte[] {IAC, refuseAll || option != ECHO && option != SGA ? DONT : DO, option};
			case DO:
				// Only SGA is accepted here, so DO ECHO is answered WONT.
				return new byte[] {IAC, !refuseAll && option == SGA ? WILL : WONT, option};
			default:
				return new byte[0];
		}
	}
}
}
