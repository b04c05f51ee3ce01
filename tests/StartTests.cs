/*
 * Checks the start-up reply, the trust checks and Echo and unknown-command handling. Each test
 * starts an Agent with a given trust-list string, or none, sends commands and reads the replies.
 * Separate using blocks give each trust case its own agent, which is disposed before the next one
 * starts.
 */
using Xunit;

namespace IFSAurenaAgent.Tests
{
    public class StartTests
    {
        [Fact]
        public void HelloAnswersAndTheAgentExitsWhenItsInputCloses()
        {
            // With an empty trust list, localhost is not trusted, as the next test shows.
            using (var agent = new Agent(""))
            {
                var reply = agent.Call("Hello");
                Assert.Equal("Hi!", (string)reply["value"]);
                Assert.Equal("SUCCESS", (string)reply["status"]);
                Assert.Equal("0.1", (string)reply["version"]);
                // The reply guid is the request guid, here built from the command name.
                Assert.Equal("guid-Hello", (string)reply["guid"]);
                Assert.True(agent.Exits());
            }
        }

        [Fact]
        public void CommandsFromAHostThatIsNotListedOrHasAnotherCertificateOrForAServiceOnAnotherHostFail()
        {
            using (var agent = new Agent(""))
            {
                var reply = agent.Call("Echo", "hi");
                Assert.Equal("FAILED", (string)reply["status"]);
                Assert.Contains("Requests from localhost are not trusted", (string)reply["value"]);
            }
            // The server is listed, but with a certificate fingerprint that does not match, so
            // commands fail.
            using (var agent = new Agent(Agent.Server + ",0123456789ABCDEF0123456789ABCDEF01234567\n"))
            {
                var reply = agent.Call("Echo", "hi");
                Assert.Equal("FAILED", (string)reply["status"]);
                Assert.Contains("missmatching", (string)reply["value"]);
            }
            using (var agent = new Agent())
            {
                // Even a trusted agent rejects a command whose service URL points to another host.
                agent.Post("Download", new[] { "File(1)/Content", "a.txt", "NO", "NO" }, "https://elsewhere.invalid/main/Docs.svc");
                var reply = agent.Reply();
                Assert.Equal("FAILED", (string)reply["status"]);
                Assert.Contains("are not trusted", (string)reply["value"]);
            }
        }

        [Fact]
        public void EchoAnswersItsTextAndUnknownCommandsFail()
        {
            using (var agent = new Agent())
            {
                Assert.Equal("hi there", (string)agent.Call("Echo", "hi there")["value"]);
                // Empty text gets a fixed prompt instead of an echo.
                Assert.Equal("Say something!", (string)agent.Call("Echo", "")["value"]);
                // Arguments may also be passed as an object with named fields.
                agent.Post("Echo", new { text = "by name" });
                Assert.Equal("by name", (string)agent.Reply()["value"]);
                var unknown = agent.Call("Format");
                Assert.Equal("FAILED", (string)unknown["status"]);
                Assert.StartsWith("Illegal Agent Command", (string)unknown["value"]);
            }
        }
    }
}
