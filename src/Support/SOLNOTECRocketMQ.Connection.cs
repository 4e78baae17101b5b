/*
 * The connection half of SOLNOTECRocketMQ: one TCP link to a name server or broker speaking the
 * remoting frame (4-byte total length, 4-byte header length whose top byte is the serialize type,
 * JSON header with code, opaque, flag, remark and extFields, then the body). A reader thread hands
 * each reply to the callback waiting under its opaque; a lost link of the current generation
 * hands off to FailAndRetry.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support {
	public partial class SOLNOTECRocketMQ {
		private sealed partial class Connection {
			/// <summary>
			/// Connects to "host:port" within 5 seconds, sets localIP and starts the reader.
			/// </summary>
			public bool Open() {
				try {
					int colon = broker.LastIndexOf(':');
					client = new TcpClient();
					if(!client.ConnectAsync(broker.Substring(0, colon), int.Parse(broker.Substring(colon + 1))).Wait(5000)) { Close(); return false; }
					client.NoDelay = true;
					stream = client.GetStream();
					localIP = ((IPEndPoint)client.Client.LocalEndPoint).Address.ToString();
					new Thread(ReadLoop) { IsBackground = true, Name = "SOLNOTEC.RocketMQ.Read" }.Start();
					return true;
				} catch(Exception ex) {
					rocketMQ.onException?.Invoke("RocketMQ.Connection.Open(): " + broker, ex);
					Close();
					return false;
				}
			}
			/// <summary>
			/// Writes one request and returns its opaque, or -1 when the link is closed or the write
			/// fails. A callback waits for the reply unless the request is one-way. With an access
			/// key set the request is signed first.
			/// </summary>
			public int Send(int code, Dictionary<string,string> ext, byte[] body, Action<ResponseResult> callback, bool oneway) {
				if(closed || stream == null) return -1;
				int opaque = Interlocked.Increment(ref nextOpaque);
				if(rocketMQ.accessKey.Length > 0) rocketMQ.Sign(ext, body);
				var fields = new JObject();
				foreach(var kv in ext) fields[kv.Key] = kv.Value;
				var header = Encoding.UTF8.GetBytes(new JObject {
					{ "code", code }, { "language", "JAVA" }, { "version", 0 }, { "opaque", opaque },
					{ "flag", oneway ? 2 : 0 }, { "extFields", fields }
				}.ToString(Newtonsoft.Json.Formatting.None));
				int bodyLength = body == null ? 0 : body.Length;
				var frame = new byte[8 + header.Length + bodyLength];
				WriteInt32(frame, 0, 4 + header.Length + bodyLength);
				WriteInt32(frame, 4, header.Length);
				Buffer.BlockCopy(header, 0, frame, 8, header.Length);
				if(bodyLength > 0) Buffer.BlockCopy(body, 0, frame, 8 + header.Length, bodyLength);
				if(callback != null && !oneway) lock(locker) pending[opaque] = callback;
				try {
					lock(stream) stream.Write(frame, 0, frame.Length);
					return opaque;
				} catch(Exception ex) {
					CancelPending(opaque);
					rocketMQ.onException?.Invoke("RocketMQ.Connection.Send(): " + broker, ex);
					Lost();
					return -1;
				}
			}
			public void CancelPending(int opaque) {
				lock(locker) pending.Remove(opaque);
			}
			public void Close() {
				closed = true;
				try { client?.Close(); } catch(Exception) { }
				lock(locker) pending.Clear();
			}
			private void ReadLoop() {
				try {
					var length = new byte[4];
					while(!closed) {
						ReadFully(length);
						var frame = new byte[ReadInt32(length, 0)];
						ReadFully(frame);
						var r = Decode(frame);
						if((r.flag & 1) == 0) continue;
						Action<ResponseResult> callback;
						lock(locker) { if(pending.TryGetValue(r.opaque, out callback)) pending.Remove(r.opaque); }
						callback?.Invoke(r);
					}
				} catch(Exception ex) {
					if(!closed) rocketMQ.onException?.Invoke("RocketMQ.Connection.ReadLoop(): " + broker, ex);
				}
				Lost();
			}
			private void Lost() {
				bool wasOpen = !closed;
				Close();
				if(wasOpen && generation >= 0) rocketMQ.FailAndRetry(generation, "RocketMQ: broker " + broker + ": connection lost. Retrying");
			}
			private void ReadFully(byte[] b) {
				int o = 0;
				while(o < b.Length) {
					int n = stream.Read(b, o, b.Length - o);
					if(n <= 0) throw new SocketException((int)SocketError.ConnectionReset);
					o += n;
				}
			}
			/// <summary>
			/// Splits a frame (without its total length) into header and body.
			/// </summary>
			public static ResponseResult Decode(byte[] frame) {
				int headerLength = ReadInt32(frame, 0) & 0xffffff;
				var h = JObject.Parse(Encoding.UTF8.GetString(frame, 4, headerLength));
				var r = new ResponseResult { code = (int?)h["code"] ?? -1, opaque = (int?)h["opaque"] ?? 0, flag = (int?)h["flag"] ?? 0, remark = (string)h["remark"] };
				foreach(var p in (h["extFields"] as JObject)?.Properties() ?? new JProperty[0]) r.ext[p.Name] = (string)p.Value;
				r.body = new byte[frame.Length - 4 - headerLength];
				Buffer.BlockCopy(frame, 4 + headerLength, r.body, 0, r.body.Length);
				return r;
			}
		}
		private sealed partial class ResponseResult {
			/// <summary>The named extField as a number, or -1 when it is missing or not a number.</summary>
			public long GetExtLong(string name) {
				return ext.TryGetValue(name, out var v) && long.TryParse(v, out var n) ? n : -1;
			}
		}
	}
}
