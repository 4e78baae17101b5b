/*
 * Runs a background subscriber that asks a name server where the topic's readable queues are,
 * opens one connection per broker, registers with a heartbeat, and long-polls every queue, passing
 * decoded message bodies to the host callbacks. Every start, stop and failure bumps a shared
 * generation counter under one lock. Threads, timers and pull callbacks carry the generation they
 * began with and quit once it no longer matches. Failures tear everything down and schedule a
 * reconnect with growing delay. Close commits each queue's read position before dropping the
 * connections.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Numerics;
using System.Net.Sockets;
using System.Text;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support {
	public partial class SOLNOTECRocketMQ : IDisposable {
		/// <summary>
		/// Guards all shared state below: the lists, timers, flags and generation. Network sends
		/// happen outside it.
		/// </summary>
		private readonly object locker = new object();
		public Action<string> onConsole;
		public Action<string,Exception> onException;
		public Action onReady;
		public Action<string> onMessage;
		public Action<byte[]> onMessageBytes;
		public Action<string> onError;
		public Action<string> onClosed;
		public string nameServer = string.Empty;
		public string topic = string.Empty;
		public string consumerGroup = string.Empty;
		public string accessKey = string.Empty;
		public string secretKey = string.Empty;
		public string tags = "*";
		public int maxMessages = 32;
		public bool autoReconnect = true;
		public bool isReady {
			get {
				lock(locker) return ready;
			}
		}
		private readonly List<Connection> connections = new List<Connection>();
		private readonly List<BrokerQueue> queues = new List<BrokerQueue>();
		/// <summary>
		/// The heartbeat and watchdog timers exist only while a session is ready; ResetState
		/// disposes both.
		/// </summary>
		private SOLNOTECTimer heartbeatTimer, queueWatchTimer, reconnectTimer;
		/// <summary>
		/// generation identifies the current session; any work tagged with an older value is stale.
		/// reconnectAttempts drives the back-off and is zeroed once a session becomes ready.
		/// </summary>
		private int generation = 0, reconnectAttempts = 0;
		/// <summary>
		/// Set when a connect starts and left true for the whole live session; only FailAndRetry
		/// and Close clear it. FailAndRetry ignores calls while it is false, so failures after
		/// Close do nothing.
		/// </summary>
		private bool connecting = false;
		private bool ready = false;
		private bool shouldRun = false;
		private bool disposed = false;
		private string clientId = string.Empty;
		/// <summary>
		/// Milliseconds since the Unix epoch at connect time. It is sent as subVersion in both
		/// heartbeats and pull requests.
		/// </summary>
		private long subVersion = 0;
		private sealed partial class Connection {
			/// <summary>
			/// Shared by every Connection instance, so request ids stay distinct across brokers.
			/// </summary>
			private static int nextOpaque = 0;
			private readonly SOLNOTECRocketMQ rocketMQ;
			private readonly int generation;
			private TcpClient client;
			private NetworkStream stream;
			private volatile bool closed = false;
			private readonly object locker = new object();
			/// <summary>
			/// Maps a request id to the callback waiting for its reply. RPC removes its entry
			/// through CancelPending on timeout.
			/// </summary>
			private readonly Dictionary<int,Action<ResponseResult>> pending = new Dictionary<int,Action<ResponseResult>>();
			public readonly string broker;
			/// <summary>
			/// Keeps this default until Open sets it. ConnectThread builds clientId from it.
			/// </summary>
			public string localIP = "POSIX_C";
			public Connection(SOLNOTECRocketMQ outer, string b, int g) {
				rocketMQ = outer;
				generation = g;
				broker = b;
			}
		}
		private sealed partial class ResponseResult {
			public int code;
			public int opaque;
			public int flag;
			public string remark;
			public byte[] body;
			public Dictionary<string,string> ext = new Dictionary<string,string>();
		}
		private sealed class BrokerQueue {
			public Connection connection;
			public int queueId;
			public int connectionGeneration;
			public long pullOffset;
			public bool pullSlotStarted;
			public int consecutiveFailures;
			public DateTime pullSlotStart;
			public SOLNOTECTimer pullTimer;
		}
		/// <summary>
		/// Big-endian read of four bytes, matching the wire format DecodeMessageList walks.
		/// </summary>
		private static int ReadInt32(byte[] b, int o) {
			return (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
		}
		private static void WriteInt32(byte[] b, int o, int v) {
			b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16);
			b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
		}
		private static long ReadInt64(byte[] b, int o) {
			// The low half is cast to uint so a set top bit is not sign-extended over the high
			// half.
			return ((long)(uint)ReadInt32(b, o) << 32) | (uint)ReadInt32(b, o + 4);
		}
		/// <summary>
		/// Open does nothing after Dispose, and does nothing while a connect is already running; it
		/// only records that the client should run. A new generation invalidates any pending
		/// reconnect timer before the worker thread starts.
		/// </summary>
		public void Open() {
			onConsole?.Invoke("RocketMQ.Open(): nameServer: " + nameServer + ", topic: " + topic + ", consumerGroup: " + consumerGroup);
			int g;
			lock(locker) {
				if(disposed) return;
				shouldRun = true;
				if(connecting) return;
				connecting = true;
				g = ++generation;
				reconnectTimer?.Dispose();
				reconnectTimer = null;
			}
			Connect(g);
		}
		private void Connect(int g) {
			onConsole?.Invoke(string.Format("RocketMQ.Connect({0}): Starting", g));
			var thread = new Thread(() => ConnectThread(g)) {
				IsBackground = true,
				Name = "SOLNOTEC.RocketMQ.Connect"
			};
			thread.Start();
		}
		/// <summary>
		/// Bumping generation under the lock makes every in-flight pull callback, timer and connect
		/// thread drop out. The lists are copied first so the final requests can be sent after the
		/// lock is released.
		/// </summary>
		public void Close() {
			onConsole?.Invoke("RocketMQ.Close()");

			List<Connection> cs;
			List<BrokerQueue> qs;
			lock(locker) {
				shouldRun = false; connecting = false; ready = false;
				cs = new List<Connection>(connections);
				qs = new List<BrokerQueue>(queues);
				generation++;
				ResetState();
				connections.Clear();
				queues.Clear();
				reconnectTimer?.Dispose();
				reconnectTimer = null;
			}
			// A queue whose position is still 0 is not committed, because there is nothing read to
			// save.
			foreach(var q in qs) {
				if(q.pullOffset > 0) q.connection.Send(15, new Dictionary<string,string> { { "ConsumerGroup", consumerGroup }, { "topic", topic }, { "QueueId", q.queueId.ToString() }, { "CommitOffset", q.pullOffset.ToString() } }, null, null, true);
			}
			// Each connection gets a final request with clientID and ConsumerGroup before it is
			// closed. Neither of these last sends waits for a reply.
			foreach(var c in cs) { c.Send(35, new Dictionary<string,string> { { "clientID", clientId }, { "ConsumerGroup", consumerGroup } }, null, null, true); c.Close(); }
		}
		/// <summary>
		/// disposed is set after Close, so a later Open returns at once. Close itself can still be
		/// called again.
		/// </summary>
		public void Dispose() {
			onConsole?.Invoke("RocketMQ.Dispose()");
			Close();
			lock(locker) disposed = true;
		}
		/// <summary>
		/// Setup runs in a fixed order: route lookup, then for each broker connect, register,
		/// heartbeat and read the queue offsets, then timers and pulls. Any failed step hands off
		/// to FailAndRetry, which tears the whole session down, so partially built state is never
		/// left live.
		/// </summary>
		private void ConnectThread(int g) {
			onConsole?.Invoke(string.Format("RocketMQ.ConnectThread({0}): Starting", g));
			try {
				var topicBrokers = ResolveTopic();
				if(topicBrokers == null) { FailAndRetry(g, "RocketMQ: could not resolve topic route via NameServer " + nameServer + " for topic " + topic); return; }
				if(topicBrokers.Count == 0) { FailAndRetry(g, "RocketMQ: topic " + topic + " has no subscribable queues. Retrying"); return; }

				subVersion = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;

				foreach(var kv in topicBrokers) {
					var c = new Connection(this, kv.Key, g);
					if(!c.Open()) { FailAndRetry(g, "RocketMQ: broker " + kv.Key + ": could not connect. Retrying"); return; }
					bool current;
					lock(locker) { current = g == generation; if(current) connections.Add(c); }
					// Close or a failure superseded this attempt while it was connecting, so the
					// new socket is discarded.
					if(!current) { c.Close(); return; }
					// Built once from the first broker connection and reused across reconnects.
					// The mask keeps the tick count non-negative.
					if(clientId.Length == 0) clientId = string.Format("{0}@{1}", c.localIP, Environment.TickCount & int.MaxValue);
					var hb = BuildHeartbeat();
					var hbr = RPC(c, 34, new Dictionary<string,string>(), hb);
					if(hbr == null) { FailAndRetry(g, "RocketMQ: broker " + kv.Key + ": heartbeat failed. Retrying"); return; }
					if(hbr.code != 0) { FailAndRetry(g, string.Format("RocketMQ: heartbeat refused by {0}: code {1} ({2}). Retrying", kv.Key, hbr.code, hbr.remark)); return; }

					foreach(var qid in kv.Value) {
						var q = new BrokerQueue { connection = c, queueId = qid, connectionGeneration = g };
						var pull = GetOffset(c, q.queueId);
						if(pull < 0) { FailAndRetry(g, string.Format("RocketMQ: could not determine offset for {0} q{1}. Retrying", kv.Key, q.queueId)); return; }
						q.pullOffset = pull;
						// A stale attempt stops here without calling FailAndRetry; whoever bumped
						// the generation already cleaned up.
						lock(locker) { if(g != generation) return; queues.Add(q); }
					}
				}
				List<BrokerQueue> readyQueues;
				lock(locker) {
					if(g != generation) return;
					ready = true;
					reconnectAttempts = 0;
					readyQueues = new List<BrokerQueue>(queues);
					// Heartbeats are re-sent periodically to every connection, and the watchdog
					// checks for pulls that never answer.
					heartbeatTimer = new SOLNOTECTimer(SendHeartbeat, 30, true, false);
					queueWatchTimer = new SOLNOTECTimer(CheckQueueWatchdog, 10, true, false);
				}
				// Pulls start outside the lock because StartPull takes the lock itself and then
				// sends.
				foreach(var q in readyQueues) StartPull(q);
				lock(locker) {
					if(g != generation) return;
				}
				onConsole?.Invoke(string.Format("RocketMQ: ready. {0} queue(s) across {1} broker(s)", readyQueues.Count, topicBrokers.Count));
				onReady?.Invoke();
			} catch(Exception ex) {
				onException?.Invoke("RocketMQ.ConnectThread()", ex);
				FailAndRetry(g, "RocketMQ: connect error: " + ex.Message);
			}
		}
		/// <summary>
		/// Name servers are tried in order from the semicolon-separated list. Each one is closed in
		/// the finally block whatever happens. The first successful reply is parsed and returned.
		/// Null means no server answered with code 0; an empty map means the topic has no readable
		/// queues.
		/// </summary>
		private Dictionary<string,List<int>> ResolveTopic() {
			onConsole?.Invoke("RocketMQ.ResolveTopic(): Starting. topic: " + topic);
			foreach(var server in nameServer.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
				var c = new Connection(this, server.Trim(), -1);
				try {
					if(!c.Open()) continue;
					var r = RPC(c, 105, new Dictionary<string,string> { { "topic", topic }, { "AcceptStandardJsonOnly", "true"}}, null);
					if(r == null) continue;
					if(r.code != 0) { onError?.Invoke(string.Format("RocketMQ: GET_ROUTEINFO from {0} for '{1}' returned code {2} ({3})", server, topic, r.code, r.remark)); continue;}
					return ParseTopicRouteStandardJson(Encoding.UTF8.GetString(r.body ?? new byte[0]));
				} finally { c.Close(); }
			}
			return null;
		}
		/// <summary>
		/// The result maps a broker address to its queue ids. Only the address under key "0" of
		/// brokerAddrs is used. A queueDatas entry with readQueueNums 4 and the 4 bit set in perm
		/// yields ids [0,1,2,3]. Entries whose perm lacks that bit, or whose broker has no address,
		/// are skipped. A missing perm counts as 4.
		/// </summary>
		private Dictionary<string,List<int>> ParseTopicRouteStandardJson(string json) {
			onConsole?.Invoke("RocketMQ.ParseTopicRouteStandardJson(): Starting. json: " + json);
			var root = JObject.Parse(json);
			var brokerAddresses = new Dictionary<string,string>();
			var readable = new Dictionary<string,List<int>>();

			foreach(var bd in (root["brokerDatas"] as JArray) ?? new JArray()) {
				var n = (string)bd["brokerName"];
				var addr = (string)(bd["brokerAddrs"] as JObject)?["0"];
				if(n != null && addr != null) brokerAddresses[n] = addr;
			}
			foreach(var q in (root["queueDatas"] as JArray) ?? new JArray()) {
				var n = (string)q["brokerName"];
				int rCount = (int?)q["readQueueNums"] ?? 0;
				int perm = (int?)q["perm"] ?? 4;
				if(n == null || (perm & 4) == 0 || !brokerAddresses.ContainsKey(n)) continue;
				if(!readable.TryGetValue(brokerAddresses[n], out var list)) readable[brokerAddresses[n]] = list = new List<int>();
				for(int i = 0; i < rCount; i++) list.Add(i);
			}
			return readable;
		}
		/// <summary>
		/// Turns the callback-based Send into a blocking call with a 10 second limit. Null means
		/// the send failed or the limit passed. The completed flag, checked under sync, stops a
		/// late reply from touching the event after it has been disposed.
		/// </summary>
		private ResponseResult RPC(Connection c, int code, Dictionary<string,string> ext, byte[] body) {
			onConsole?.Invoke(string.Format("RocketMQ.RPC(): code {0} to {1}", code, c.broker));
			var done = new ManualResetEvent(false);
			var sync = new object();
			var completed = false;
			ResponseResult result = null;

			try {
				var opaque = c.Send(code, ext, body, r => {
					lock(sync) {
						if(completed) return;
						result = r;
						done.Set();
					}
				}, false);
				if(opaque < 0) return null;
				// Removing the pending entry on timeout stops the map from keeping callbacks that
				// will never fire.
				if(!done.WaitOne(10000)) { c.CancelPending(opaque); onConsole?.Invoke(string.Format("RocketMQ.RPC(): code {0} to {1} timed out", code, c.broker)); return null; }
				lock(sync) return result;
			} finally {
				lock(sync) {
					completed = true;
					done.Dispose();
				}
			}

		}
		/// <summary>
		/// Uses the group's stored position when it is above 0. With code 22, or a stored value of
		/// 0, it falls back to the position returned by request 30. Any other error code, a missing
		/// reply or a failed fallback returns -1, which ConnectThread treats as fatal.
		/// </summary>
		private long GetOffset(Connection c, int queueId) {
			onConsole?.Invoke(string.Format("RocketMQ.GetOffset(): q{0}", queueId));
			var getOffset = RPC(c, 14, new Dictionary<string,string> { { "ConsumerGroup", consumerGroup }, { "topic", topic }, { "QueueId", queueId.ToString() } }, null);
			if(getOffset == null) return -1;
			if(getOffset.code == 0 && getOffset.GetExtLong("offset") > 0) return getOffset.GetExtLong("offset");
			if(getOffset.code != 0 && getOffset.code != 22) { onError?.Invoke(string.Format("RocketMQ: QUERY_CONSUMER_OFFSET q{0} code {1} ({2})", queueId, getOffset.code, getOffset.remark)); return -1; }
			var fallback = RPC(c, 30, new Dictionary<string,string> { { "topic", topic }, { "QueueId", queueId.ToString() } }, null);
			if(fallback == null || fallback.code != 0) return -1;
			return fallback.GetExtLong("offset");
		}
		/// <summary>
		/// The heartbeat body is compact JSON describing one consumer group with one TAG
		/// subscription to the topic, filtered by tags.
		/// </summary>
		private byte[] BuildHeartbeat() {
			onConsole?.Invoke("RocketMQ.BuildHeartbeat(): clientId: " + clientId);
			var subData = new JObject {
				{ "classFilter", false },
				{ "topic", topic },
				{ "subString", tags },
				{ "codeSet", new JArray() },
				{ "tagsSet", new JArray() },
				{ "subVersion", subVersion },
				{ "expressionType", "TAG" }
			};
			var consumerData = new JObject {
				{ "consumerGroup", consumerGroup },
				{ "consumeType", "CONSUME_PASSIVELY" },
				{ "messageModel", "CLUSTERING" },
				{ "consumeFromWhere", "CONSUME_FROM_LAST_OFFSET" },
				{ "subscriptionDataSet", new JArray { subData } },
				{ "unitMode", false }
			};
			var heartbeat = new JObject {
				{ "clientID", clientId },
				{ "producerDataSet", new JArray() },
				{ "consumerDataSet", new JArray { consumerData } },
			};
			return Encoding.UTF8.GetBytes(heartbeat.ToString(Newtonsoft.Json.Formatting.None));
		}
		/// <summary>
		/// The body is built once per tick and sent to every live connection without waiting for
		/// replies. Failures here do not trigger a reconnect; the pull watchdog does that.
		/// </summary>
		private void SendHeartbeat() {
			onConsole?.Invoke("RocketMQ.SendHeartbeat()");
			List<Connection> cs;
			lock(locker) {
				cs = new List<Connection>(connections);
			}
			var body = BuildHeartbeat();
			foreach(var c in cs) {
				c.Send(34, new Dictionary<string,string>(), body, null, false);
			}
		}
		/// <summary>
		/// The broker is asked to hold a pull for 15000 ms, so a slot still open after 45 seconds
		/// counts as lost. Only the first stuck queue found triggers a retry, and it is tagged with
		/// that queue's generation.
		/// </summary>
		private void CheckQueueWatchdog() {
			onConsole?.Invoke("RocketMQ.CheckQueueWatchDog()");
			BrokerQueue stuck = null;
			lock(locker) {
				foreach(var q in queues) {
					if (!q.pullSlotStarted) continue;
					if ((DateTime.UtcNow - q.pullSlotStart).TotalSeconds > 45) {
						stuck = q;
						break;
					}
				}
			}
			if (stuck != null) FailAndRetry(stuck.connectionGeneration, string.Format("RocketMQ: pull on q{0} did not complete in {1}s (no response, no failure). Reconnecting", stuck.queueId, 45));
		}
		private void ResetState() {
			onConsole?.Invoke("RocketMQ.ResetState():");
			heartbeatTimer?.Dispose();
			queueWatchTimer?.Dispose();
			heartbeatTimer = null;
			queueWatchTimer = null;
			foreach(var q in queues) { q.pullTimer?.Dispose(); q.pullTimer = null; }
		}
		/// <summary>
		/// Marks the queue as having a pull in flight so the watchdog can time it, then sends one
		/// long-poll request. The reply comes back on OnPullPollResponse.
		/// </summary>
		private void StartPull(BrokerQueue q) {
			onConsole?.Invoke(string.Format("RocketMQ.StartPull(): q{0}, offset {1}", q.queueId, q.pullOffset));
			lock(locker) {
				if(q.connectionGeneration != generation) return;
				q.pullTimer?.Dispose();
				q.pullTimer = null;
				q.pullSlotStarted = true;
				q.pullSlotStart = DateTime.UtcNow;
			}
			// The low bit is added only when a position is known. Offset 0 gives 6; offset 120
			// gives 7.
			var sysFlag = 0x6 | (q.pullOffset > 0 ? 1 : 0);
			q.connection.Send(11, new Dictionary<string,string> { { "ConsumerGroup", consumerGroup }, { "topic", topic }, { "QueueId", q.queueId.ToString() }, { "QueueOffset", q.pullOffset.ToString() }, { "MaxMsgNums", maxMessages.ToString() }, { "SysFlag", sysFlag.ToString() }, { "CommitOffset", q.pullOffset.ToString() }, { "LongPullingTimeout", "15000" }, { "Tags", tags }, { "subVersion", subVersion.ToString() }, { "expressionType", "TAG" } }, null, r => OnPullPollResponse(q, r), false);
		}
		/// <summary>
		/// A reply from an older generation is dropped. Otherwise the result decides the next pull:
		/// code 0 delivers messages and moves the offset, codes 19 to 21 only move the offset, and
		/// other codes back off. An exception while decoding leaves the delay at 5 seconds with no
		/// failure recorded.
		/// </summary>
		private void OnPullPollResponse(BrokerQueue q, ResponseResult r) {
			onConsole?.Invoke(string.Format("RocketMQ.OnPullResponse(): q{0}, code {1}", q.queueId, r.code));
			double elapsed;

			lock(locker) {
				if(q.connectionGeneration != generation) return;
				q.pullSlotStarted = false;
				elapsed = (DateTime.UtcNow - q.pullSlotStart).TotalSeconds;
			}

			double delay = 5;
			string failure = null;

			try {
				var next = r.GetExtLong("nextBeginOffset");
				if(r.code == 0) {
					var msgs = DecodeMessageList(r.body ?? new byte[0]);
					long max = -1;
					foreach(var m in msgs) {
						max = Math.Max(max, m.Key);
						// Messages below the current position are not delivered again.
						if(m.Key >= q.pullOffset) DeliverMessage(m.Value);
					}
					// If the reply gives no next offset, the position continues after the highest
					// message seen. Messages at 100..131 give 132.
					if(next < 0 && max >= 0) next = max + 1;
					if(next >= 0) q.pullOffset = next;
					q.consecutiveFailures = 0;
					// An immediate re-pull happens unless the reply had no next offset and came
					// back in under a second. That case waits 1 second so the loop does not spin.
					delay = (next >= 0 || elapsed >= 1) ? 0 : 1;
				} else if(r.code >= 19 && r.code <= 21) {
					if(r.code == 21) onConsole?.Invoke(string.Format("RocketMQ.OnPullResponse(): q{0} OFFSET_ILLEGAL pulled {1} now=server:{2}", q.queueId, q.pullOffset, next));
					if(next >= 0) q.pullOffset = next;
					q.consecutiveFailures = 0;
					delay = elapsed < 1 ? 1 : 0;
				} else {
					q.consecutiveFailures++;
					failure = string.Format("RocketMQ: pull failed on q{0}: code {1} ({2})", q.queueId, r.code, r.remark);
					// Back-off doubles per consecutive failure: 5, 10, 20 and 40 seconds. The
					// fifth failure reconnects instead (see below), so the 60 second cap is not
					// reached here.
					delay = Math.Min(60, 5 * Math.Pow(2, Math.Min(q.consecutiveFailures - 1, 4)));
				}
			} catch(Exception ex) {
				onException?.Invoke(string.Format("RocketMQ.DecodePulls(): q{0}", q.queueId), ex);
			}

			if(failure != null && q.consecutiveFailures >= 5) {
				FailAndRetry(q.connectionGeneration, failure);
				return;
			}
			if(failure != null) {
				try { onError?.Invoke(failure); } catch(Exception ex) { onException?.Invoke(string.Format("RocketMQ.Error(): q{0}", q.queueId), ex); }
			}

			if(delay <= 0) StartPull(q);
			else SchedulePull(q, delay);
		}
		/// <summary>
		/// Replacing the timer keeps only one scheduled pull per queue. Stale generations schedule
		/// nothing.
		/// </summary>
		private void SchedulePull(BrokerQueue q, double delay) {
			onConsole?.Invoke(string.Format("RocketMQ.SchedulePull(): q{0} in {1}s", q.queueId, delay));
			lock(locker) {
				if(q.connectionGeneration != generation) return;
				q.pullTimer?.Dispose();
				q.pullTimer = new SOLNOTECTimer(() => StartPull(q), delay, false, false);
			}
		}
		/// <summary>
		/// Each body goes to both callbacks, as text and as raw bytes. A throwing handler is
		/// reported and does not stop the pull loop.
		/// </summary>
		private void DeliverMessage(byte[] b) {
			onConsole?.Invoke("RocketMQ.DeliverMessages: " + b.Length);
			try {
				if(onMessage != null) onMessage(Encoding.UTF8.GetString(b));
				if(onMessageBytes != null) onMessageBytes(b);
			} catch(Exception ex) { onException?.Invoke("RocketMQ: onMessage handler threw", ex); }
		}
		/// <summary>
		/// Walks back-to-back records, each starting with its total length. Records with total
		/// under 88, or running past the buffer, end the walk. With both size bits in flag clear,
		/// the offset is read at record+20, flag at +36, the body length at +84, and the body
		/// starts at +88. A bad body length skips only that record.
		/// </summary>
		private List<KeyValuePair<long,byte[]>> DecodeMessageList(byte[] b) {
			onConsole?.Invoke("RocketMQ.DecodeMessageList(): " + b.Length);
			var msgs = new List<KeyValuePair<long, byte[]>>();
			int o = 0;
			while(o + 4 <= b.Length) {
				int total = ReadInt32(b, o);
				if(total < 88 || o + total > b.Length) { onConsole?.Invoke(string.Format("RocketMQ.DecodeMessageList(): broke loop. Total: {0}, o: {1}, b.Length: {2}", total, o, b.Length)); break;}
				int p = o + 4;
				p += 16;
				var off = ReadInt64(b, p);
				p += 16;
				var flag = ReadInt32(b, p);
				p += 12;
				// Bit 0x10 of flag selects a 16-byte field instead of a 4-byte one. Bit 0x20 does
				// the same below.
				p += ((flag & 0x10) != 0 ? 16 : 4) + 4;
				p += 8;
				p += ((flag & 0x20) != 0 ? 16 : 4) + 4;
				p += 12;
				if(p + 4 > o + total) { onConsole?.Invoke(string.Format("RocketMQ.DecodeMessageList(): skipping msg with short total at{0}", off)); o += total; continue; }
				int bl = ReadInt32(b, p);
				p += 4;
				if(bl < 0 || p + bl > o + total) { onConsole?.Invoke(string.Format("RocketMQ.DecodeMessageList(): skip no total in{0} bl: {1}", off, bl)); o += total; continue; }
				var body = new byte[bl];
				Buffer.BlockCopy(b, p, body, 0, bl);
				if((flag & 1) != 0) {
					// Only compression values 0 and 0x300 are inflated. Others are reported and
					// the message is dropped. Since no entry is added, its offset is not counted
					// toward max.
					int comp = flag & 0x700;
					if(comp == 0 || comp == 0x300) { try { body = InflateZlib(body); } catch (Exception ex) { onException?.Invoke(string.Format("RocketMQ.DecodeMessageList(): inflate failed at offset {0}", off), ex); body = null; } }
					else { onError?.Invoke(string.Format("RocketMQ: compressed message at offset {0} flag 0x{1:x}; skipping", off, comp)); body = null; }
				}
				if(body != null) msgs.Add(new KeyValuePair<long, byte[]>(off, body));
				o += total;
			}
			return msgs;
		}
		private byte[] InflateZlib(byte[] b) {
			onConsole?.Invoke("RocketMQ.InflateZlib: " + b.Length);
			if(b.Length < 2) return b;
			// The first two bytes are skipped, and the remainder is read as a raw deflate stream.
			// Input shorter than two bytes is returned unchanged.
			using(var src = new MemoryStream(b, 2, b.Length - 2))
            using(var d = new DeflateStream(src, CompressionMode.Decompress))
			using(var o = new MemoryStream()) { d.CopyTo(o); return o.ToArray(); }
		}
		/// <summary>
		/// Only the first failure of the current, still-connecting generation acts; later or stale
		/// calls return at once. It bumps the generation, clears all state, and closes the old
		/// connections outside the lock. If the client should still run, a reconnect is scheduled
		/// after 5, 10, 20, 40 and then 60 seconds for attempts 0 through 4 and later.
		/// </summary>
		private void FailAndRetry(int g, string reason) {
			onConsole?.Invoke("RocketMQ.FailAndRetry(): " + reason);
			int nextGeneration;
			double delay = 0;
			List<Connection> cs;

			lock(locker) {
				if(g != generation || !connecting) return;
				nextGeneration = ++generation;
				connecting = false;
				ready = false;
				cs = new List<Connection>(connections);
				ResetState();
				connections.Clear();
				queues.Clear();
				if(autoReconnect && shouldRun && !disposed) {
					delay = Math.Min(60, 5 * Math.Pow(2, Math.Min(reconnectAttempts, 4)));
					reconnectAttempts++;
					reconnectTimer?.Dispose();
					reconnectTimer = new SOLNOTECTimer(() => ScheduleReconnect(nextGeneration), delay, false, false);
				}
			}
			foreach(var c in cs) c.Close();

			try { onClosed?.Invoke(reason); } catch(Exception ex) { onException?.Invoke("RocketMQ.Closed()", ex); }
			if(delay > 0) onConsole?.Invoke(string.Format("RocketMQ: reconnecting in {0}s", delay));
		}
		/// <summary>
		/// Runs from the reconnect timer. It gives up if Open, Close or Dispose happened since the
		/// timer was scheduled, because any of those changes the generation or the flags.
		/// </summary>
		private void ScheduleReconnect(int g) {
			onConsole?.Invoke(string.Format("RocketMQ.ScheduleReconnect({0})", g));
			int nextGeneration;
			lock(locker) {
				if(!shouldRun || disposed || connecting || g != generation) return;
				connecting = true;
				nextGeneration = ++generation;
				reconnectTimer = null;
			}
			Connect(nextGeneration);
		}
		/// <summary>
		/// Adds AccessKey, then sorts the header keys ordinally and joins their values, leaving out
		/// Signature. The body is appended, and the base64 of CPLLCSHA1.hmac keyed with secretKey
		/// is stored as Signature. For {topic:"t"} with AccessKey "k", the joined values are "kt".
		/// </summary>
		private void Sign(Dictionary<string,string> ext, byte[] body) {
			onConsole?.Invoke("RocketMQ.Sign(): " + accessKey);
			ext["AccessKey"] = accessKey;
			var keys = new List<string>(ext.Keys);
			keys.Sort(StringComparer.Ordinal);
			var sb = new StringBuilder();
			foreach(var key in keys) if(key != "Signature") sb.Append(ext[key]);
			var fields = Encoding.UTF8.GetBytes(sb.ToString());
			var data = new byte[fields.Length + (body == null ? 0 : body.Length)];
			Buffer.BlockCopy(fields, 0, data, 0, fields.Length);
			if(body != null) Buffer.BlockCopy(body, 0, data, fields.Length, body.Length);
			ext["Signature"] = Convert.ToBase64String(CPLLCSHA1.hmac(Encoding.UTF8.GetBytes(secretKey), data));
		}
	}
}
