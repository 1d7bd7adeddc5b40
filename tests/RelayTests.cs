using System.IO;
using System.Text.Json.Nodes;
using Xunit;

namespace ChatTalk.McpRelay.Tests {
    public class RelayTests {
        [Fact]
        public void BadArgumentsExit64() {
            using (Relay relay = new Relay(Relay.Bridge)) {
                // There are no arguments at all here; the second case gives a link name that
                // contains a space.
                relay.Start(new string[0]);
                Assert.Equal(64, relay.Exit());
            }
            using (Relay relay = new Relay(Relay.Bridge)) {
                relay.Start("--link", "two words");
                Assert.Equal(64, relay.Exit());
            }
        }

        [Fact]
        public void NoTargetExits69() {
            // Relay(null) copies the relay but writes no target.txt; the second case names a
            // target file that does not exist.
            using (Relay relay = new Relay(null)) {
                relay.Start();
                Assert.Equal(69, relay.Exit());
            }
            using (Relay relay = new Relay(null)) {
                relay.Target(Path.Combine(relay.Folder, "missing.exe"));
                relay.Start();
                Assert.Equal(69, relay.Exit());
            }
        }

        const string Initialize =
            "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-03-26\"}}";

        /// <summary>
        /// The id goes in as raw JSON text, so callers pass "\"a\"" for a string id and "7" for a
        /// number.
        /// </summary>
        static string Call(string id) {
            return "{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"method\":\"tools/call\",\"params\":{\"name\":\"echo\"}}";
        }

        /// <summary>
        /// The id is compared as JSON text, so a string id keeps its quotes.
        /// </summary>
        static void Refused(JsonNode line, string id) {
            Assert.Equal(id, line["id"].ToJsonString());
            Assert.Equal(-32000, (int)line["error"]["code"]);
        }

        /// <summary>
        /// This waits for the answer with id 1, so later lines go to a session that is already set
        /// up.
        /// </summary>
        static void Connect(Relay relay) {
            relay.Start();
            relay.Send(Initialize);
            Assert.Equal("1", relay.Next()["id"].ToJsonString());
        }

        [Fact]
        public void SessionThroughBridge() {
            using (Relay relay = new Relay(Relay.Bridge)) {
                relay.Start();
                relay.Send(Initialize);
                Assert.Equal("2025-03-26", (string)relay.Next()["result"]["protocolVersion"]);
                // A notification has no id and gets no answer, so the next line read is the answer
                // to "a".
                relay.Send("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
                relay.Send(Call("\"a\""));
                Assert.Equal("\"a\"", relay.Next()["id"].ToJsonString());
                relay.Send(Call("7"));
                Assert.Equal("7", relay.Next()["id"].ToJsonString());
                // Closing the client's input is expected to end the relay with 0 and leave no
                // bridge process behind.
                relay.Close();
                Assert.Equal(0, relay.Exit());
                Assert.Empty(relay.Bridges());
            }
        }

        [Fact]
        public void RestartHoldsRequestsAndDropsCancelled() {
            using (Relay relay = new Relay(Relay.Bridge)) {
                Connect(relay);
                relay.KillBridge();
                relay.Send(Call("2"));
                relay.Send(Call("3"));
                // The cancel for 2 arrives while the bridge is down; after the list_changed
                // notice, the answer to 3 comes first.
                relay.Send("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/cancelled\",\"params\":{\"requestId\":2}}");
                Assert.Equal("notifications/tools/list_changed", (string)relay.Next()["method"]);
                // Held lines go on in order, so an answer to 2 would come first.
                Assert.Equal("3", relay.Next()["id"].ToJsonString());
            }
        }

        [Fact]
        public void InFlightRefusedAndHoldLimit() {
            using (Relay relay = new Relay(null)) {
                // The script answers initialize and then waits for one more line, so the call "x"
                // reaches it and the script exits with that call still in flight.
                relay.Target(relay.Script("once", "read line\n" +
                    "echo '{\"jsonrpc\":\"2.0\",\"id\":1,\"result\":{\"protocolVersion\":\"1\"}}'\nread line"));
                Connect(relay);
                relay.Target(Path.Combine(relay.Folder, "missing.exe"));
                relay.Send(Call("\"x\""));
                Refused(relay.Next(), "\"x\"");
                // The calls have ids 101 to 165; the first line back refuses 165, the 65th, so the
                // 64 before it are held.
                for (int id = 1; id <= 65; id++) relay.Send(Call((100 + id).ToString()));
                Refused(relay.Next(), "165");
            }
        }

        [Fact]
        public void ChangedAgreementExits76() {
            using (Relay relay = new Relay(Relay.Bridge)) {
                Connect(relay);
                // The script agrees on protocol "other", not the first session's 2025-03-26, and
                // then reads input without answering.
                relay.Target(relay.Script("other", "read line\n" +
                    "echo '{\"jsonrpc\":\"2.0\",\"id\":1,\"result\":{\"protocolVersion\":\"other\"," +
                    "\"capabilities\":{\"tools\":{\"listChanged\":true}}}}'\ncat >/dev/null"));
                relay.KillBridge();
                relay.Send(Call("2"));
                Refused(relay.Next(), "2");
                Assert.Equal(76, relay.Exit());
            }
        }

        [Fact]
        public void BridgeAndClientEndingExitCodes() {
            using (Relay relay = new Relay(null)) {
                // The bridge exits with 3 at once, and the relay is expected to exit with the same
                // code.
                relay.Target(relay.Script("three", "exit 3"));
                relay.Start();
                Assert.Equal(3, relay.Exit());
            }
            using (Relay relay = new Relay(Relay.Bridge)) {
                // The test closes its end of the relay's output, so the relay has nowhere to write
                // to the client.
                relay.Start().StandardOutput.Close();
                relay.Send(Initialize);
                Assert.Equal(74, relay.Exit());
            }
        }
    }
}
