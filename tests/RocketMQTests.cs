/*
 * Exercises the RocketMQ subscriber against a broker served in this process on a free port, plus
 * two of its private decoders reached by reflection. Broker messages are seeded as colon-separated
 * strings whose last field is the body the subscriber passes to onMessage. Received bodies land in
 * a BlockingCollection so each test can wait for them with a timeout. The tests cover ordered
 * delivery with resumption after a committed offset, signed requests under an access list,
 * decoding a batch of stored records, and splitting one response frame into header and body.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLNOTEC.Support;
using Stubs;
using Xunit;

namespace Tests
{
    public class RocketMQTests
    {
        static RocketMQServer StartBroker(out int port, string acl = null, params string[] messages)
        {
            var broker = new RocketMQServer("orders", acl);
            foreach (string m in messages) broker.Add(m);
            int p = port = Units.FreePort();
            // The broker runs on a background thread so it cannot keep the test process alive; the
            // 200 ms sleep gives it time to bind before a subscriber connects.
            new Thread(() => broker.Run(p)) { IsBackground = true }.Start();
            Thread.Sleep(200);
            return broker;
        }

        static SOLNOTECRocketMQ Subscriber(int port, BlockingCollection<string> received, string accessKey = "", string secretKey = "") =>
            new SOLNOTECRocketMQ { nameServer = "127.0.0.1:" + port, topic = "orders", consumerGroup = "g1", accessKey = accessKey, secretKey = secretKey, onMessage = received.Add };

        /// <summary>
        /// Waits up to 10 seconds per message and puts null in place of any that never arrives, so
        /// a shortfall fails as an array mismatch rather than a hang.
        /// </summary>
        static string[] Take(BlockingCollection<string> received, int count) =>
            Enumerable.Range(0, count).Select(_ => received.TryTake(out string m, 10000) ? m : null).ToArray();

        [Fact(Timeout = 60000)]
        public async Task ReceivesEachMessageOnceInOrderAndResumesAfterTheCommittedOffset()
        {
            await Task.Yield();
            var broker = StartBroker(out int port, null, "TagA:k1:one", "TagB:k2:two");
            var received = new BlockingCollection<string>();
            var first = Subscriber(port, received);
            first.Open();
            Assert.Equal(new[] { "one", "two" }, Take(received, 2));
            // A 5000-character body checks that a message far larger than the earlier short ones
            // still arrives whole.
            string big = new string('x', 5000);
            broker.Add("TagA:k3:" + big);
            Assert.Equal(new[] { big }, Take(received, 1));
            first.Close();

            // Added while no subscriber is open; a new subscriber in the same consumer group g1
            // must get only this message and not one, two or the large body again, which the
            // one-second empty TryTake confirms.
            broker.Add("TagA:k4:four");
            var again = Subscriber(port, received);
            again.Open();
            Assert.Equal(new[] { "four" }, Take(received, 1));
            Assert.False(received.TryTake(out _, 1000));
            again.Dispose();
        }

        [Fact(Timeout = 60000)]
        public async Task RequestsCarryTheSignatureOfTheSecretKey()
        {
            await Task.Yield();
            StartBroker(out int port, "ak:sk", "TagA:k1:signed");
            var received = new BlockingCollection<string>();
            var errors = new BlockingCollection<string>();
            // The broker's access list is ak:sk, so the wrong secret key must surface through
            // onError with code 16 before the right key receives the seeded message.
            var wrong = Subscriber(port, received, "ak", "other");
            wrong.onError = errors.Add;
            wrong.Open();
            Assert.True(errors.TryTake(out string error, 10000));
            Assert.Contains("code 16", error);
            wrong.Dispose();

            var right = Subscriber(port, received, "ak", "sk");
            right.Open();
            Assert.Equal(new[] { "signed" }, Take(received, 1));
            right.Dispose();
        }

        static List<KeyValuePair<long, byte[]>> Decode(SOLNOTECRocketMQ subscriber, byte[] data) =>
            (List<KeyValuePair<long, byte[]>>)typeof(SOLNOTECRocketMQ).GetMethod("DecodeMessageList", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(subscriber, new object[] { data });

        [Fact(Timeout = 10000)]
        public async Task DecodeMessageListInflatesSkipsBadRecordsAndStopsAtAShortOne()
        {
            await Task.Yield();
            var errors = new List<string>();
            var subscriber = new SOLNOTECRocketMQ { onError = errors.Add };
            // The first argument is the offset that DecodeMessageList returns as each key, and the
            // last asks for a compressed body.
            byte[] plain = RocketMQServer.Record(5, "orders", "A", "k", Encoding.UTF8.GetBytes("plain"), false);
            byte[] zipped = RocketMQServer.Record(6, "orders", "A", "k", Encoding.UTF8.GetBytes("zipped"), true);
            // One byte of each of these two records is overwritten; the asserts expect both to be
            // skipped and exactly one error to name offset 8.
            byte[] badLength = RocketMQServer.Record(7, "orders", "A", "k", Encoding.UTF8.GetBytes("bad"), false);
            badLength[87] = 200;
            byte[] unknownCompression = RocketMQServer.Record(8, "orders", "A", "k", Encoding.UTF8.GetBytes("lz"), true);
            unknownCompression[38] = 0x2;
            // Cut to 60 bytes, this record is too short to decode, so decoding stops there while
            // the plain copy before it is still returned, giving keys 5, 6, 5.
            byte[] truncated = RocketMQServer.Record(9, "orders", "A", "k", Encoding.UTF8.GetBytes("cut"), false).Take(60).ToArray();

            var messages = Decode(subscriber, plain.Concat(zipped).Concat(badLength).Concat(unknownCompression).Concat(plain).Concat(truncated).ToArray());

            Assert.Equal(new long[] { 5, 6, 5 }, messages.Select(m => m.Key));
            Assert.Equal(new[] { "plain", "zipped", "plain" }, messages.Select(m => Encoding.UTF8.GetString(m.Value)));
            Assert.Single(errors, e => e.Contains("offset 8"));
        }

        [Fact(Timeout = 10000)]
        public async Task FrameDecodeMasksTheSerializeTypeAndSplitsHeaderAndBody()
        {
            await Task.Yield();
            // The frame starts at the header-length field: four bytes whose top byte is 1 and
            // whose low two bytes hold the JSON header length, then the header, then a three-byte
            // body.
            byte[] header = Encoding.UTF8.GetBytes("{\"code\":19,\"opaque\":7,\"flag\":1,\"remark\":\"none\",\"extFields\":{\"nextBeginOffset\":\"12\"}}");
            byte[] frame = new byte[4 + header.Length + 3];
            frame[0] = 1;
            frame[2] = (byte)(header.Length >> 8);
            frame[3] = (byte)header.Length;
            header.CopyTo(frame, 4);
            new byte[] { 1, 2, 3 }.CopyTo(frame, 4 + header.Length);
            Type connection = typeof(SOLNOTECRocketMQ).GetNestedType("Connection", BindingFlags.NonPublic);
            // Decode is static on the private nested Connection type and returns an object whose
            // code, opaque, flag, remark and body are read as fields.
            object r = connection.GetMethod("Decode").Invoke(null, new object[] { frame });
            object Field(string name) => r.GetType().GetField(name).GetValue(r);

            Assert.Equal((19, 7, 1, "none"), ((int)Field("code"), (int)Field("opaque"), (int)Field("flag"), (string)Field("remark")));
            Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])Field("body"));
            // GetExtLong parses a value from extFields, here "12" to 12, and yields -1 for a key
            // that is absent.
            Assert.Equal(12L, r.GetType().GetMethod("GetExtLong").Invoke(r, new object[] { "nextBeginOffset" }));
            Assert.Equal(-1L, r.GetType().GetMethod("GetExtLong").Invoke(r, new object[] { "offset" }));
        }
    }
}
