/*
 * STAND-IN for a RocketMQ name server and broker (servers, not rebuilt here): one TCP server on
 * 127.0.0.1 speaking the remoting frame (4-byte total length, 4-byte header length, JSON header, body)
 * for one topic with one queue. It answers the requests that SOLNOTECRocketMQ sends: route (105),
 * heartbeat (34), stored offset (14, or 22 when the group has none), first offset (30), pull (11, held
 * up to LongPullingTimeout while nothing is new, then 19), commit (15) and unregister (35). Messages
 * (tags:keys:body) come from the command line and from standard input, one per line; bodies over 4 KB
 * are zlib-compressed, as a producer sends them. With an access key and secret given, a request whose
 * Signature is not the HMAC-SHA1 of its sorted header values and body gets code 16.
 *   dotnet run --project stubs -- rocketmq <port> <topic> [--acl <access key>:<secret key>] [<tags>:<keys>:<body> ...]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class RocketMQServer
    {
        readonly string topic, accessKey, secretKey;
        readonly List<(string tags, byte[] record)> records = new List<(string, byte[])>();
        readonly Dictionary<string, long> committed = new Dictionary<string, long>();
        int port;

        public RocketMQServer(string topic, string acl = null)
        {
            this.topic = topic;
            string[] keys = (acl ?? "").Split(':');
            accessKey = keys[0];
            secretKey = keys.Length > 1 ? keys[1] : "";
        }

        /// <summary>Puts one message in the queue, at the next offset.</summary>
        public void Add(string message)
        {
            string[] parts = message.Split(new[] { ':' }, 3);
            string tags = parts.Length == 3 ? parts[0] : "", keys = parts.Length == 3 ? parts[1] : "";
            byte[] body = Encoding.UTF8.GetBytes(parts[^1]);
            lock (records)
            {
                records.Add((tags, Record(records.Count, topic, tags, keys, body, body.Length > 4096)));
                Monitor.PulseAll(records);
                Console.WriteLine("put " + (records.Count - 1) + ": topic " + topic + ", tags " + tags + ", keys " + keys + ", body " + parts[^1]);
            }
        }

        /// <summary>
        /// One stored message: total length, magic, body CRC, queue id, flag, queue offset, physical
        /// offset, system flag, born time and host, store time and host, reconsume times, transaction
        /// offset, body, topic and properties (TAGS and KEYS).
        /// </summary>
        public static byte[] Record(long offset, string topic, string tags, string keys, byte[] body, bool compress)
        {
            if (compress)
            {
                var zipped = new MemoryStream();
                using (var z = new ZLibStream(zipped, CompressionLevel.Optimal)) z.Write(body, 0, body.Length);
                body = zipped.ToArray();
            }
            byte[] topicBytes = Encoding.UTF8.GetBytes(topic);
            byte[] properties = Encoding.UTF8.GetBytes("TAGS\u0001" + tags + "\u0002KEYS\u0001" + keys + "\u0002");
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            void Int(int v) => w.Write(IPAddress.HostToNetworkOrder(v));
            void Long(long v) => w.Write(IPAddress.HostToNetworkOrder(v));
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Int(88 + body.Length + 1 + topicBytes.Length + 2 + properties.Length);
            // The body CRC, queue id and flag are written as zero here. A real broker stores the
            // CRC32 of the stored body in the CRC field.
            Int(unchecked((int)0xdaa320a7)); Int(0); Int(0); Int(0);
            // Both the queue offset and the physical offset are set to the same value. On a real
            // broker the physical offset is the record's byte position in its commit log.
            Long(offset); Long(offset);
            Int(compress ? 1 : 0);
            Long(now); w.Write(new byte[] { 127, 0, 0, 1 }); Int(0);
            Long(now); w.Write(new byte[] { 127, 0, 0, 1 }); Int(0);
            Int(0); Long(0);
            Int(body.Length); w.Write(body);
            w.Write((byte)topicBytes.Length); w.Write(topicBytes);
            w.Write(IPAddress.HostToNetworkOrder((short)properties.Length)); w.Write(properties);
            return m.ToArray();
        }

        public void Run(int port)
        {
            this.port = port;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("rocketmq on 127.0.0.1:" + port + " for topic " + topic);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    var reader = new BinaryReader(stream);
                    while (true)
                    {
                        byte[] frame = reader.ReadBytes(IPAddress.NetworkToHostOrder(reader.ReadInt32()));
                        int headerLength = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(frame, 0)) & 0xffffff;
                        JObject header = JObject.Parse(Encoding.UTF8.GetString(frame, 4, headerLength));
                        byte[] body = frame.Skip(4 + headerLength).ToArray();
                        var ext = ((header["extFields"] as JObject) ?? new JObject()).Properties().ToDictionary(p => p.Name, p => (string)p.Value);
                        int code = (int)header["code"], opaque = (int)header["opaque"];
                        bool oneway = ((int?)header["flag"] & 2) != 0;
                        if (!Signed(ext, body)) Reply(stream, opaque, 16, "signature mismatch", null, null, oneway);
                        else if (code == 11) new Thread(() => Pull(stream, opaque, ext)) { IsBackground = true }.Start();
                        else Answer(stream, code, opaque, ext, body, oneway);
                    }
                }
            }
            catch (Exception e) when (!(e is IOException || e is ObjectDisposedException)) { Console.WriteLine("connection dropped: " + e.Message); }
            catch (Exception) { }
        }

        bool Signed(Dictionary<string, string> ext, byte[] body)
        {
            if (accessKey.Length == 0) return true;
            if (!ext.TryGetValue("AccessKey", out string key) || key != accessKey || !ext.TryGetValue("Signature", out string signature)) return false;
            byte[] values = Encoding.UTF8.GetBytes(string.Concat(ext.Keys.Where(k => k != "Signature").OrderBy(k => k, StringComparer.Ordinal).Select(k => ext[k])));
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(secretKey)))
                return signature == Convert.ToBase64String(hmac.ComputeHash(values.Concat(body).ToArray()));
        }

        void Answer(NetworkStream stream, int code, int opaque, Dictionary<string, string> ext, byte[] body, bool oneway)
        {
            ext.TryGetValue("ConsumerGroup", out string group);
            ext.TryGetValue("QueueId", out string queue);
            string offsetKey = group + "/" + queue;
            switch (code)
            {
                case 105 when ext["topic"] == topic:
                    var route = new JObject
                    {
                        ["brokerDatas"] = new JArray(new JObject { ["brokerName"] = "broker-a", ["brokerAddrs"] = new JObject { ["0"] = "127.0.0.1:" + port } }),
                        ["queueDatas"] = new JArray(new JObject { ["brokerName"] = "broker-a", ["readQueueNums"] = 1, ["writeQueueNums"] = 1, ["perm"] = 6 })
                    };
                    Reply(stream, opaque, 0, null, null, Encoding.UTF8.GetBytes(route.ToString()), oneway);
                    return;
                case 105:
                    Reply(stream, opaque, 17, "no topic route for " + ext["topic"], null, null, oneway);
                    return;
                case 34:
                case 35:
                    Reply(stream, opaque, 0, null, null, null, oneway);
                    return;
                case 14:
                    long stored;
                    lock (committed)
                        if (!committed.TryGetValue(offsetKey, out stored)) { Reply(stream, opaque, 22, "no offset stored for " + offsetKey, null, null, oneway); return; }
                    Reply(stream, opaque, 0, null, new JObject { ["offset"] = stored.ToString() }, null, oneway);
                    return;
                case 30:
                    Reply(stream, opaque, 0, null, new JObject { ["offset"] = "0" }, null, oneway);
                    return;
                case 15:
                    lock (committed) committed[offsetKey] = long.Parse(ext["CommitOffset"]);
                    Console.WriteLine("commit " + offsetKey + ": " + ext["CommitOffset"]);
                    Reply(stream, opaque, 0, null, null, null, oneway);
                    return;
            }
            Reply(stream, opaque, 3, "request code " + code + " not supported", null, null, oneway);
        }

        /// <summary>
        /// Answers with the messages from QueueOffset on whose tags the subscription names, or holds
        /// the request until one is put in or the long poll ends.
        /// </summary>
        void Pull(NetworkStream stream, int opaque, Dictionary<string, string> ext)
        {
            long offset = long.Parse(ext["QueueOffset"]);
            int max = int.Parse(ext["MaxMsgNums"]);
            string[] subscribed = ext.TryGetValue("Tags", out string t) ? t.Split("||").Select(s => s.Trim()).ToArray() : new[] { "*" };
            var found = new MemoryStream();
            long next = offset;
            lock (records)
            {
                DateTime until = DateTime.UtcNow.AddMilliseconds(long.Parse(ext["LongPullingTimeout"]));
                while (records.Count <= offset && DateTime.UtcNow < until) Monitor.Wait(records, until - DateTime.UtcNow);
                for (; next < records.Count && next < offset + max; next++)
                    if (subscribed.Contains("*") || subscribed.Contains(records[(int)next].tags)) found.Write(records[(int)next].record);
            }
            if (next > offset) Console.WriteLine("pull from " + offset + ": " + (next - offset) + " message(s)");
            // Only nextBeginOffset is sent back. A real broker's pull response header also carries
            // minOffset, maxOffset and suggestWhichBrokerId.
            Reply(stream, opaque, found.Length > 0 ? 0 : 19, null, new JObject { ["nextBeginOffset"] = next.ToString() }, found.ToArray(), false);
        }

        static void Reply(NetworkStream stream, int opaque, int code, string remark, JObject ext, byte[] body, bool oneway)
        {
            if (oneway) return;
            byte[] header = Encoding.UTF8.GetBytes(new JObject
            {
                ["code"] = code, ["opaque"] = opaque, ["flag"] = 1, ["remark"] = remark, ["extFields"] = ext ?? new JObject()
            }.ToString(Newtonsoft.Json.Formatting.None));
            body = body ?? new byte[0];
            var frame = new MemoryStream();
            var w = new BinaryWriter(frame);
            w.Write(IPAddress.HostToNetworkOrder(4 + header.Length + body.Length));
            w.Write(IPAddress.HostToNetworkOrder(header.Length));
            w.Write(header);
            w.Write(body);
            try { lock (stream) stream.Write(frame.ToArray()); }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
        }
    }
}
