/*
 * Tests the agent's file commands against the server: downloading into the user's Downloads
 * folder, uploading and removing local files, opening, removing checked-out files and running
 * local macros. Multi-value arguments are joined with RS, the record separator. Each test starts
 * its own agent and drives it through Call, or through Post and Answer when a dialog opens. Server
 * content is seeded beforehand with Agent.Store, and names are made unique with Agent.Unique
 * because Downloads persists between runs.
 */
using System.IO;
using System.Text;
using Xunit;

namespace IFSAurenaAgent.Tests
{
    public class FileJobTests
    {
        private const string RS = "\u001e";

        // A drive-letter file in the agent's folder, as Mono sees it under MONO_IOMAP=all: File.Exists and FileInfo take
        // the name as it is, while opening it for writing maps the backslashes; so it stands under both names.
        private static string DriveFile(Agent agent, string name, string content)
        {
            string mapped = Path.Combine(agent.Folder, name.Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(mapped));
            File.WriteAllText(mapped, content);
            // The backslashed name is a single file name directly in the agent's folder.
            File.WriteAllText(Path.Combine(agent.Folder, name), content);
            return Path.Combine(agent.Folder, name);
        }

        [Fact]
        public void DownloadWritesEachFileIntoDownloadsAndSetsReadOnly()
        {
            string first = Agent.Unique("first.txt"), second = Agent.Unique("second.txt");
            Agent.Store("Docs.svc/File(1)", Encoding.UTF8.GetBytes("first"));
            Agent.Store("Other.svc/File(2)", Encoding.UTF8.GetBytes("second"));
            using (var agent = new Agent())
            {
                // Arguments: RS-joined OData paths, RS-joined local names, then two YES/NO flags.
                // File(1) takes Docs.svc from the context, while Other.svc/File(2) names its own
                // service.
                Assert.Equal("SUCCESS", (string)agent.Call("Download", "File(1)" + RS + "Other.svc/File(2)", first + RS + second, "YES", "NO")["status"]);
                Assert.Equal("first", File.ReadAllText(Path.Combine(Agent.Downloads, first)));
                Assert.Equal("second", File.ReadAllText(Path.Combine(Agent.Downloads, second)));
                Assert.True(new FileInfo(Path.Combine(Agent.Downloads, first)).IsReadOnly);

                Agent.Store("Docs.svc/File(1)", Encoding.UTF8.GetBytes("changed"));
                // With the flags NO, YES the read-only copy from the first call is replaced and
                // left writable.
                Assert.Equal("SUCCESS", (string)agent.Call("Download", "File(1)", first, "NO", "YES")["status"]);
                Assert.Equal("changed", File.ReadAllText(Path.Combine(Agent.Downloads, first)));
                Assert.False(new FileInfo(Path.Combine(Agent.Downloads, first)).IsReadOnly);

                // Nothing is stored at File(404), so the reply is FAILED with the download error
                // as its value.
                var missing = agent.Call("Download", "File(404)", Agent.Unique("missing.txt"), "NO", "NO");
                Assert.Equal("FAILED", (string)missing["status"]);
                Assert.StartsWith("Error in downloading file: ", (string)missing["value"]);
            }
        }

        [Fact]
        public void UploadSendsTheFileAndRemovesIt()
        {
            string odata = $"Docs.svc/Upload({Agent.Unique("1")})";
            using (var agent = new Agent())
            {
                string local = DriveFile(agent, @"C:\up\f.txt", "uploaded");
                // With YES the local file is removed after the upload, which the last assert
                // checks.
                Assert.Equal("SUCCESS", (string)agent.Call("Upload", odata, @"C:\up\f.txt", "YES")["status"]);
                Assert.Equal("uploaded", Agent.Stored(odata));
                Assert.False(File.Exists(local));
            }
        }

        [Fact]
        public void UploadRefusesWhatCheckUploadRules()
        {
            using (var agent = new Agent())
            {
                // Zero bytes, so it is the empty-file check that refuses this file, not the
                // existence check.
                DriveFile(agent, @"C:\empty.txt", "");
                // A path without a drive letter is refused as illegal before any other check.
                Assert.Equal("Can not open file. Illegal path.", (string)agent.Call("Upload", "Docs.svc/Upload(2)", "/tmp/f.txt", "NO")["value"]);
                Assert.Equal(@"Local file does not exist: C:\none.txt", (string)agent.Call("Upload", "Docs.svc/Upload(2)", @"C:\none.txt", "NO")["value"]);
                Assert.Equal("File is empty!", (string)agent.Call("Upload", "Docs.svc/Upload(2)", @"C:\empty.txt", "NO")["value"]);
            }
        }

        [Fact]
        public void UploadWithoutAFilenameAsksForOne()
        {
            string chosen = Agent.Unique("chosen.txt");
            File.WriteAllText(Path.Combine(Agent.Downloads, chosen), "chosen");
            using (var agent = new Agent())
            {
                // An empty filename makes the agent open a file dialog titled Upload.
                agent.Post("Upload", new[] { "Docs.svc/Upload(3)", "", "NO" });
                // The chooser's path has no drive letter, which CheckUpload refuses.
                Assert.Equal("Can not open file. Illegal path.", (string)agent.Answer("Upload", chosen, "Return")["value"]);
            }
        }

        [Fact]
        public void OpenFileRefusesIllegalPathsAndDownloadAndOpenDownloadsFirst()
        {
            string name = Agent.Unique("open.txt");
            Agent.Store("Docs.svc/File(3)", Encoding.UTF8.GetBytes("open me"));
            using (var agent = new Agent())
            {
                // Two RS-joined paths; /tmp has no drive letter, so the value is the illegal-path
                // message.
                Assert.Equal("Can not open file. Illegal path.", (string)agent.Call("OpenFile", "/tmp" + RS + @"C:\missing.txt")["value"]);
                // Only the download is checked; the reply is ignored.
                agent.Call("DownloadAndOpen", "File(3)", name, "NO", "NO");
                Assert.Equal("open me", File.ReadAllText(Path.Combine(Agent.Downloads, name)));
            }
        }

        [Fact]
        public void RemoveCheckedOutFileDeletesTheFileTheServerNames()
        {
            string local = Path.Combine(Path.GetTempPath(), Agent.Unique("checked-out.txt"));
            File.WriteAllText(local, "checked out");
            // The server's answer for these keys is the local path itself, which the agent then
            // deletes.
            Agent.Store("DocumentHome.svc/GetCheckedOutFilename(DocClass='C1',DocNo='100',DocSheet='1',DocRev='A1')", Encoding.UTF8.GetBytes(local));
            using (var agent = new Agent())
            {
                // Nothing is stored for DocNo 404: the reply is still SUCCESS and the file stays.
                Assert.Equal("SUCCESS", (string)agent.Call("RemoveCheckedOutFile", "C1", "404", "1", "A1")["status"]);
                Assert.True(File.Exists(local));
                Assert.Equal("SUCCESS", (string)agent.Call("RemoveCheckedOutFile", "C1", "100", "1", "A1")["status"]);
                Assert.False(File.Exists(local));
            }
        }

        [Fact]
        public void RunLocalMacroRunsTheFunctionWithItsValues()
        {
            // The code only has to declare a Sub named like the function RunLocalMacro is asked
            // for.
            Agent.Store("DocumentHome.svc/GetMacroCode(MacroId=7)", Encoding.UTF8.GetBytes("Public Sub CheckOut\nEnd Sub\n"));
            using (var agent = new Agent())
            {
                // Arguments: function, macro id, local file, check-out path, attributes as name
                // char 31 value ended by RS, and an empty last one.
                Assert.Equal("SUCCESS", (string)agent.Call("RunLocalMacro", "CheckOut", "7", "f.docx", @"C:\docs", "DOC_NO\u001f100\u001e", "")["status"]);
                Assert.Equal("CheckOut\tVBScript\tDOC_NO=100\tLOCAL_FILE_1=f.docx\tCHECK_OUT_PATH=C:\\docs\\\tLOCAL_FILE_COUNT=1\tEXTERNAL_VIEWER=\tREDLINE_VIEWER=",
                    File.ReadAllText(Path.Combine(agent.Folder, "macros.log")).Trim());
                // The code declares no CheckIn, so the run fails and the message names it.
                var missing = agent.Call("RunLocalMacro", "CheckIn", "7", "f.docx", @"C:\docs", "", "");
                Assert.Equal("FAILED", (string)missing["status"]);
                Assert.Contains("CheckIn", (string)missing["value"]);
            }
        }
    }
}
