/*
 * Tests agent commands that touch only the local machine: stored properties, known folders, file
 * existence, waiting, the tray balloon, and the folder and file choosers, whose dialogs are
 * answered through xdotool. An empty mandatory argument comes back as a message naming that
 * parameter.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace IFSAurenaAgent.Tests
{
    public class LocalJobTests
    {
        [Fact]
        public void SetLocalPropertyStoresWhatGetLocalPropertyReads()
        {
            // A unique domain per run, so values stored by earlier runs cannot show through.
            string domain = "Tests/" + Agent.Unique("Agent");
            using (var agent = new Agent())
            {
                Assert.Equal("SUCCESS", (string)agent.Call("SetLocalProperty", domain, "Color", "blue")["status"]);
                Assert.Equal("blue", (string)agent.Call("GetLocalProperty", domain, "Color")["value"]);
                Assert.Equal("Missing or empty mandatory parameter: value", (string)agent.Call("SetLocalProperty", domain, "Color", "")["value"]);
            }
        }

        [Fact]
        public void GetLocalFolderNamesKnownFolders()
        {
            using (var agent = new Agent())
            {
                Assert.Equal(Agent.Downloads, (string)agent.Call("GetLocalFolder", "Downloads")["value"]);
                // Beyond the KnownFolder names, appdata gives the ApplicationData folder; an
                // unknown name such as Attic fails.
                Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), (string)agent.Call("GetLocalFolder", "appdata")["value"]);
                Assert.Equal("FAILED", (string)agent.Call("GetLocalFolder", "Attic")["status"]);
            }
        }

        [Fact]
        public void FileExistsAndWait()
        {
            using (var agent = new Agent())
            {
                // FileExists answers the strings TRUE or FALSE, and TRUE for a folder too.
                Assert.Equal("TRUE", (string)agent.Call("FileExists", agent.Folder)["value"]);
                Assert.Equal("TRUE", (string)agent.Call("FileExists", Path.Combine(agent.Folder, "allowed_hosts.txt"))["value"]);
                Assert.Equal("FALSE", (string)agent.Call("FileExists", Path.Combine(agent.Folder, "none.txt"))["value"]);
                var watch = Stopwatch.StartNew();
                // Wait takes milliseconds as text; "soon" does not parse and fails.
                Assert.Equal("SUCCESS", (string)agent.Call("Wait", "300")["status"]);
                Assert.True(watch.ElapsedMilliseconds >= 300);
                Assert.Equal("FAILED", (string)agent.Call("Wait", "soon")["status"]);
            }
        }

        [Fact]
        public void ShowBalloonShowsItOnTheTrayIcon()
        {
            using (var agent = new Agent())
            {
                Assert.Equal("SUCCESS", (string)agent.Call("ShowBalloon", "Agent", "Hello from the tests")["status"]);
                Assert.Equal("Missing or empty mandatory parameter: message", (string)agent.Call("ShowBalloon", "Agent", "")["value"]);
            }
        }

        [Fact]
        public void ChooseLocalFolderAnswersTheChosenFolder()
        {
            using (var agent = new Agent())
            {
                agent.Post("ChooseLocalFolder", new[] { "Where to?" });
                // The clicks at 85,72 and then 175,296 choose Desktop under the home folder; they
                // depend on the dialog's layout.
                Assert.Equal(Path.Combine(Agent.Home, "Desktop"), (string)agent.Answer("Browse For Folder", null, null, 85, 72, 175, 296)["value"]);
            }
        }

        [Fact]
        public void ChooseLocalFileAnswersTheChosenFileOrNull()
        {
            string chosen = Agent.Unique("chosen.txt");
            using (var agent = new Agent())
            {
                File.WriteAllText(Path.Combine(agent.Folder, chosen), "chosen");
                agent.Post("ChooseLocalFile", new[] { "Pick a file", agent.Folder, "Text|*.txt" });
                // The dialog opens in agent.Folder, so typing the bare name gives its full path.
                Assert.Equal(Path.Combine(agent.Folder, chosen), (string)agent.Answer("Pick a file", chosen, "Return")["value"]);
                agent.Post("ChooseLocalFile", new[] { "Pick another", "", "" });
                // Escape cancels the dialog, and the reply's value is null.
                Assert.Null((string)agent.Answer("Pick another", null, "Escape")["value"]);
            }
        }
    }
}
