using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Xunit;

namespace Tests
{
    public class MibeTecTests
    {
        [Fact(Timeout = 30000)]
        public async Task LinksListsSwitchesAndSeesTheChangeOnTheNextPoll()
        {
            int port = Units.Start("Rack A", "Lamp=1", "Fan=0", "Printer=1");
            await Task.Yield();
            int added = 0;
            // A 1-second polling interval keeps a later poll close at hand for the test.
            using var unit = new SOLNOTECMibeTec { pollingSeconds = 1, onAdd = o => Interlocked.Increment(ref added) };
            Assert.True(unit.Link("127.0.0.1", "admin", "secret", port));
            // onAdd fires once for each outlet found while linking, so three outlets give 3.
            Assert.Equal(3, added);
            Assert.Equal("Rack A", unit.Name);
            Assert.Equal(new[] { "Lamp", "Fan", "Printer" }, unit.Outlets.Values.Select(o => o.Name));
            Assert.Equal(new[] { true, false, true }, unit.Outlets.Values.Select(o => o.isOn));
            // An outlet that is on has the Closed state and one that is off has the Open state,
            // matching the isOn values above.
            Assert.Equal(new[] { SOLNOTECMoveState.Closed, SOLNOTECMoveState.Open, SOLNOTECMoveState.Closed }, unit.Outlets.Values.Select(o => o.state));

            // Outlets are numbered from 1, so these calls turn Lamp off and Fan on.
            unit.setOutlet(1, false);
            unit.setOutlet(2, true);
            // A second, separate driver reads the unit's state fresh. This proves that the
            // switches reached the server, not just the first driver's own copy.
            using var reader = new SOLNOTECMibeTec();
            Assert.True(reader.Link("127.0.0.1", "admin", "secret", port));
            Assert.Equal(new[] { false, true, true }, reader.Outlets.Values.Select(o => o.isOn));
            // Outlets is keyed by outlet number, so [2] is Fan.
            Assert.True(unit.Outlets[2].isOn);
        }

        [Fact(Timeout = 30000)]
        public async Task WrongPasswordReachesOnInvalidLogin()
        {
            int port = Units.Start("Rack B", "Lamp=1");
            await Task.Yield();
            bool invalid = false;
            using var unit = new SOLNOTECMibeTec { onInvalidLogin = () => invalid = true };
            // The wrong password fails Link and fires onInvalidLogin. checkLogin then tests
            // credentials without linking.
            Assert.False(unit.Link("127.0.0.1", "admin", "wrong", port));
            Assert.True(invalid);
            Assert.False(unit.checkLogin("127.0.0.1", "admin", "wrong", port));
            Assert.True(unit.checkLogin("127.0.0.1", "admin", "secret", port));
        }

        [Fact(Timeout = 30000)]
        public async Task AFailedFirstProbeComesUpOnALaterPoll()
        {
            // FreePort returns a port with nothing listening on it, so the first probe cannot
            // connect and onInvalidIP fires.
            int port = Units.FreePort();
            await Task.Yield();
            bool invalidIP = false;
            string error = null;
            int added = 0;
            using var unit = new SOLNOTECMibeTec { onInvalidIP = () => invalidIP = true, onError = e => error = e, onAdd = o => added++ };
            Assert.False(unit.Link("127.0.0.1", "admin", "secret", port));
            Assert.True(invalidIP);
            Assert.False(unit.isLinked);
            // Switching an outlet while not linked goes to onError, which names the missing
            // outlet.
            unit.setOutlet(1, true);
            Assert.Contains("has no outlet 1", error);

            Units.Start(port, "Rack C", "Lamp=0", "Fan=1");
            // Refresh probes again now that a unit listens on that port. The driver links and goes
            // online, and adds the unit's two outlets.
            unit.Refresh();
            Assert.True(unit.isLinked);
            Assert.True(unit.isOnline);
            Assert.Equal(2, added);
        }
    }

    public class SupportRulesTests
    {
        [Fact]
        public void JsonPathsWalkObjectsAndArraysAndFallBack()
        {
            var root = SOLNOTECJson.parse("{\"devices\":[{\"name\":\"A\",\"outlets\":[{\"present_value\":1,\"id\":7}]}],\"blank\":\"\"}");
            // Array positions are given as strings, so "0" selects the first element.
            Assert.Equal("A", SOLNOTECJson.text(SOLNOTECJson.get(root, "devices", "0", "name"), "x"));
            Assert.Equal(1L, SOLNOTECJson.whole(SOLNOTECJson.get(root, "devices", "0", "outlets", "0", "present_value"), false));
            Assert.Equal("7", SOLNOTECJson.text(SOLNOTECJson.get(root, "devices", "0", "outlets", "0", "id"), "x"));
            // An index past the end gives null.
            Assert.Null(SOLNOTECJson.get(root, "devices", "1", "name"));
            // A name applied to an array also gives null.
            Assert.Null(SOLNOTECJson.get(root, "devices", "name"));
            // An object is not text, so the fallback "x" is returned.
            Assert.Equal("x", SOLNOTECJson.text(SOLNOTECJson.get(root, "devices"), "x"));
            // With the third argument true, an empty string counts as missing and gives the
            // fallback. Without it, "" is returned as is.
            Assert.Equal("x", SOLNOTECJson.text(SOLNOTECJson.get(root, "blank"), "x", true));
            Assert.Equal("", SOLNOTECJson.text(SOLNOTECJson.get(root, "blank"), "x"));
            Assert.Null(SOLNOTECJson.parse("not json"));
            // flag does not convert the string "true".
            Assert.Null(SOLNOTECJson.flag(SOLNOTECJson.parse("\"true\"")));
            // number reads a numeric string only when its second argument is true.
            Assert.Equal(2.5, SOLNOTECJson.number(SOLNOTECJson.parse("\"2.5\""), true));
            Assert.Null(SOLNOTECJson.number(SOLNOTECJson.parse("\"2.5\""), false));
        }

        [Fact(Timeout = 15000)]
        public async Task AnUnansweredRequestSaysWhy()
        {
            int port = Units.FreePort();
            await Task.Yield();
            using var http = new SOLNOTECHttp(false, false);
            // Nothing listens on this port, so the request gets no answer.
            http.Link("http://127.0.0.1:" + port + "/", 2, "{}");
            Assert.Null(http.getString("/api/info", 2));
            Assert.False(http.Answered);
            // The outcome is NoAnswer, and the reason text says why.
            Assert.Equal(HttpOutcome.NoAnswer, http.Outcome);
            Assert.NotEmpty(http.NoAnswerReason);
        }

        [Fact(Timeout = 15000)]
        public async Task PollNowCallsAtOnceAndDisposeStops()
        {
            int calls = 0;
            var polling = SOLNOTECPolling.forLink(false, 30, () => Interlocked.Increment(ref calls), 60, null, null);
            // PollNow calls at once instead of waiting for the 30-second interval.
            polling.PollNow();
            while (Volatile.Read(ref calls) == 0)
                await Task.Delay(10);
            polling.Dispose();
            // After Dispose, PollNow no longer calls. After 100 ms the count is still 1.
            polling.PollNow();
            await Task.Delay(100);
            Assert.Equal(1, Volatile.Read(ref calls));
        }
    }
}
