/*
 * mDNS browse: sends a PTR query for a service type from an ephemeral UDP port and collects the
 * unicast answers until the given seconds pass. Each PTR answer names one instance; its SRV record
 * gives host and port, and the host's A record its address. The query goes to the mDNS group
 * 224.0.0.251:5353, or to the host:port that the SOLNOTEC_MDNS setting names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Makaretu.Dns;

namespace SOLNOTEC.Support {
public class SOLNOTECMdnsService {
	public string Service { get; set; } = string.Empty;
	public string Name { get; set; } = string.Empty;
	public string Host { get; set; } = string.Empty;
	public string Address { get; set; } = string.Empty;
	public int Port { get; set; }
	public List<string> Text { get; } = new List<string>();
}

public class SOLNOTECMdns : IDisposable {
	public Action<string> onConsole;
	public Action<string, Exception> onException;

	/// <summary>
	/// Binding to port 0 gives an ephemeral source port, so responders that follow RFC 6762 answer
	/// by unicast to this socket instead of to the multicast group.
	/// </summary>
	private readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));

	public static IPEndPoint Target() {
		string setting = Environment.GetEnvironmentVariable("SOLNOTEC_MDNS");
		if (string.IsNullOrWhiteSpace(setting))
			return new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);
		int colon = setting.LastIndexOf(':');
		return new IPEndPoint(IPAddress.Parse(setting.Substring(0, colon)), int.Parse(setting.Substring(colon + 1)));
	}

	public List<SOLNOTECMdnsService> Browse(string service, int seconds) {
		// Normalises the type: both "_http._tcp." and "_http._tcp.local." become
		// "_http._tcp.local".
		string type = service.TrimEnd('.');
		if (!type.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
			type += ".local";
		onConsole?.Invoke("SOLNOTECMdns.Browse " + type);
		List<ResourceRecord> records = new List<ResourceRecord>();
		try {
			Message query = new Message();
			query.Questions.Add(new Question { Name = type, Type = DnsType.PTR });
			byte[] bytes = query.ToByteArray();
			udp.Send(bytes, bytes.Length, Target());
			DateTime until = DateTime.UtcNow.AddSeconds(seconds);
			// Collects replies until the deadline. The receive timeout is set to the time left,
			// kept at least 1 ms because 0 would mean waiting forever. A timeout throws
			// SocketException and ends the loop. With seconds of zero or less, the query is sent
			// but nothing is read.
			for (TimeSpan left = until - DateTime.UtcNow; left > TimeSpan.Zero; left = until - DateTime.UtcNow) {
				udp.Client.ReceiveTimeout = Math.Max(1, (int)left.TotalMilliseconds);
				IPEndPoint from = null;
				byte[] reply;
				try {
					reply = udp.Receive(ref from);
				} catch (SocketException) {
					break;
				}
				// A reply that does not parse is skipped and the loop goes on waiting.
				try {
					Message answer = new Message();
					answer.Read(reply, 0, reply.Length);
					records.AddRange(answer.Answers);
					records.AddRange(answer.AdditionalRecords);
				} catch (Exception e) {
					onConsole?.Invoke("SOLNOTECMdns.Browse skips a reply from " + from + ": " + e.Message);
				}
			}
		} catch (Exception e) {
			onException?.Invoke("SOLNOTECMdns.Browse", e);
		}
		return Services(service, type, records);
	}

	/// <summary>
	/// Builds one entry per distinct instance label. The SRV record is found by instance name, the
	/// A record by the SRV target, and all TXT strings are appended. For example,
	/// "unit1._http._tcp.local" gives Name "unit1". Without an SRV record, Host and Address stay
	/// empty and Port stays 0. Service keeps the caller's unnormalised text.
	/// </summary>
	private static List<SOLNOTECMdnsService> Services(string service, string type, List<ResourceRecord> records) {
		List<SOLNOTECMdnsService> found = new List<SOLNOTECMdnsService>();
		DomainName typeName = new DomainName(type);
		foreach (PTRRecord ptr in records.OfType<PTRRecord>().Where(p => p.Name == typeName)) {
			if (found.Any(f => f.Name == ptr.DomainName.Labels[0]))
				continue;
			SOLNOTECMdnsService entry = new SOLNOTECMdnsService { Service = service, Name = ptr.DomainName.Labels[0] };
			SRVRecord srv = records.OfType<SRVRecord>().FirstOrDefault(s => s.Name == ptr.DomainName);
			if (srv != null) {
				entry.Host = srv.Target.ToString();
				entry.Port = srv.Port;
				ARecord a = records.OfType<ARecord>().FirstOrDefault(r => r.Name == srv.Target);
				entry.Address = a?.Address.ToString() ?? string.Empty;
			}
			foreach (TXTRecord txt in records.OfType<TXTRecord>().Where(t => t.Name == ptr.DomainName))
				entry.Text.AddRange(txt.Strings);
			found.Add(entry);
		}
		return found;
	}

	public void Dispose() { udp.Dispose(); }
}
}
