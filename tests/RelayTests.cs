using System.IO;
using Xunit;

namespace ChatTalk.McpRelay.Tests {
    public class RelayTests {
        [Fact]
        public void BadArgumentsExit64() {
            using (Relay relay = new Relay(Relay.Bridge)) {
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
    }
}
