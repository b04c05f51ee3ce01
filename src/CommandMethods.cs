/*
 * Serves agent commands that reach the local machine: registry values under a fixed
 * HKEY_CURRENT_USER software key, special folders, file and folder pickers, downloading and
 * uploading files through IFSOdataProvider, opening and printing files, printer queries, tray
 * balloons and local macros run through ScriptMgr. The instance state (logger, context, app) comes
 * only from the three-argument constructor, and context supplies the service and page URLs for
 * each OData call. Many commands take several file names joined by the record separator RS and
 * loop over them, handing each name to a matching single-file method whose name ends in S. Dialogs
 * and macros first make the tray app's main form topmost so that their windows appear in front.
 */
namespace IFSAurenaAgent
{
    using Ifs.Application.Docman.MacroManagement;
    using Ifs.Fnd.Mail;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing.Printing;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Forms;
    using Newtonsoft.Json;

    public partial class CommandMethods
    {
        public const string VERSION = "0.1";

        /// <summary>
        /// Set only by the three-argument constructor; after the parameterless constructor this,
        /// context and app stay null, so any command that logs, calls the server or shows UI fails.
        /// </summary>
        private AgentLogger logger;
        /// <summary>
        /// Read for its svc (default projection URL) and url (the current page URL used to derive
        /// the DocumentHome service URL); the constructor takes it as dynamic, so the conversion to
        /// AgentContext happens at run time.
        /// </summary>
        private AgentContext context;
        private AurenaAgentTrayApp app;
        /// <summary>
        /// Static, so it is shared by every instance; MailItem_onSend sets it when the mail item
        /// raises its send event.
        /// </summary>
        private static bool mailWasSent = false;

        static Microsoft.Office.Interop.Outlook.Application appOutlook;
        static Microsoft.Office.Interop.Outlook.MailItem outlookMessage;
        /// <summary>
        /// Static message-loop context that MailItem_onClose ends; it has to be assigned before a
        /// close event arrives.
        /// </summary>
        static ApplicationContext _context;
        /// <summary>
        /// ASCII record separator (code 30), used to pack several OData queries or file names into
        /// one string argument.
        /// </summary>
        private char RS = (char)30;
        /// <summary>
        /// Evaluated again for each new instance; only the value "detailed" switches on the extra
        /// request and response logging in this class.
        /// </summary>
        private String logLevel = getLogLevel();

        public CommandMethods()
        {
        }

        public CommandMethods(AgentLogger logger, dynamic context, AurenaAgentTrayApp app)
        {
            this.logger = logger;
            this.context = context;
            this.app = app;
        }

        public string Hello()
        {
            return "Hi!";
        }

        public string Echo(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "Say something!";
            }
            return text;
        }

        public string GetLocalProperty(string domain, string property)
        {
            AgentUtils.ValidateMandatoryParameter("domain", domain);
            AgentUtils.ValidateMandatoryParameter("name", property);
            // '/' in the domain is turned into '\', so "Agent/Settings" reads the subkey
            // Agent\Settings under the fixed prefix; Registry.GetValue returns null when the key
            // or the value is missing, and the cast throws if the value is not a string (for
            // example a DWORD).
            domain = $"HKEY_CURRENT_USER\\Software\\IFS\\{domain}";
            var regKeyPath = domain.Replace('/', '\\');
            return (string)Registry.GetValue(regKeyPath, property, null);
        }

        public void SetLocalProperty(string domain, string property, string value)
        {
            AgentUtils.ValidateMandatoryParameter("domain", domain);
            AgentUtils.ValidateMandatoryParameter("property", property);
            AgentUtils.ValidateMandatoryParameter("value", value);
            domain = $"HKEY_CURRENT_USER\\Software\\IFS\\{domain}";
            var regKeyPath = domain.Replace('/', '\\');
            // Registry.SetValue creates the key if it does not exist and stores the string as a
            // REG_SZ value.
            Registry.SetValue(regKeyPath, property, value);
        }

        public string GetLocalFolder(string folder)
        {
            AgentUtils.ValidateMandatoryParameter("folder", folder);
            // "appdata" and "localappdata" are matched in any case; every other name goes to
            // Enum.Parse, which is case-sensitive and throws ArgumentException for a name that is
            // not a KnownFolder member, such as "downloads" instead of "Downloads".
            if ("appdata".Equals(folder.ToLower()))
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
            else if ("localappdata".Equals(folder.ToLower()))
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
            return KnownFolders.GetPath((KnownFolder)Enum.Parse(typeof(KnownFolder), folder));
        }

        public string ChooseLocalFolder(string description)
        {
            // Need Form to bring dialogue on top
            app.MainForm.Activate();
            app.MainForm.Focus();
            app.MainForm.TopMost = true;

            string result = null;

            // Common dialogs need a single-threaded apartment, so the dialog runs on a new STA
            // thread; Join blocks the caller until the dialog closes, and the lambda writes the
            // chosen path into the captured result, which stays null on Cancel.
            var thread = new System.Threading.Thread(() =>
            {
                var fbd = new FolderBrowserDialog();
                fbd.Description = string.IsNullOrEmpty(description) ? "" : description;
                fbd.ShowNewFolderButton = true;

                if (fbd.ShowDialog(app.MainForm) == DialogResult.OK)
                {
                    result = fbd.SelectedPath;
                }
            });

            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return result;
        }

        public string ChooseLocalFile(string title, string folder, string filter)
        {
            // Need Form to bring dialogue on top
            app.MainForm.Activate();
            app.MainForm.Focus();
            app.MainForm.TopMost = true;

            string result = null;

            var thread = new System.Threading.Thread(() =>
            {
                var fdlg = new OpenFileDialog();
                fdlg.Title = string.IsNullOrEmpty(title) ? "Choose a File" : title;
                // With no folder given, the dialog starts in the user's Downloads folder; with no
                // filter it shows every file.
                fdlg.InitialDirectory = string.IsNullOrEmpty(folder) ? KnownFolders.GetPath(KnownFolder.Downloads) : folder;
                fdlg.Filter = string.IsNullOrEmpty(filter) ? "All files|*.*" : filter;

                if (fdlg.ShowDialog(app.MainForm) == DialogResult.OK)
                {
                    result = fdlg.FileName;
                }
            });

            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return result;
        }

        // ifs.Download(odata,filename,"YES","NO")
        public void Download(string odata, string filename, string setreadonly, string overwritereadonly)
        {
            // With several queries, the filename string is split the same way and matched by
            // position: the n-th query is saved to the n-th name, so there must be at least as
            // many names as queries or the index lookup throws.
            if (odata.Contains(RS))
            {
                // We can receive multiple ODATA-queries and filenames to download by separating them with Chr(30)
                // So for M-theme-documents where the ODATA is not known in advance including the filename, this has to happen with scripting
                string[] odatas_arr = odata.Split(RS);
                string[] filenames_arr = filename.Split(RS);
                int n = 0;
                foreach (string od in odatas_arr)
                {
                    DownloadS(od, filenames_arr[n], setreadonly, overwritereadonly);
                    n++;
                }
            }
            else
            {
                DownloadS(odata, filename, setreadonly, overwritereadonly);
            }
        }

        /* This if debugging is needed */
        private static String getLogLevel()
        {
            // settings.txt is looked up relative to the current working directory; the first line
            // starting with "loglevel=" wins, and only the text between the first and second '='
            // is returned, so "loglevel=detailed" yields "detailed". With no file or no such line,
            // the level is "basic".
            if (System.IO.File.Exists("settings.txt")) 
            {
                foreach (string line in System.IO.File.ReadAllLines("settings.txt"))
                {
                    if (line.StartsWith("loglevel="))
                    {
                        // Set the log level if we find it
                        return line.Split('=')[1];
                    }
                }
            }
            return "basic";
        }
            

        private void DownloadS(string odata, string filename, string setreadonly, string overwritereadonly)
        {
            AgentUtils.ValidateMandatoryParameter("odata", odata);
            AgentUtils.ValidateMandatoryParameter("filename", filename);
            // Relative names are resolved with DefaultToDownloadFolder before any file access, so
            // the directory creation and the read-only checks below act on the final path.
            filename = AgentUtils.DefaultToDownloadFolder(filename);
            if ("detailed".Equals(logLevel)) logger.log($"Downloading: {AgentUtils.GetProjectionUrlFromODataOrContext(odata, context.svc)}/{AgentUtils.GetODataWithoutProjection(odata)}");
            // A new provider and connection are built for each file; the projection URL comes from
            // the query itself or, failing that, from context.svc.
            var dataProvider = new IFSOdataProvider(AgentUtils.GetProjectionUrlFromODataOrContext(odata, context.svc), logger);
            dataProvider.initializeConnection(context, true);
            var dinfo = new FileInfo(filename);
            // Creates the target directory and any missing parents; it does nothing if the
            // directory already exists.
            dinfo.Directory.Create(); // Make sure the folder already exists
            // The flag accepts TRUE, YES or ON in any case; clearing the read-only attribute here
            // lets the FileStream below open an existing read-only file for writing, which would
            // otherwise throw.
            if (System.IO.File.Exists(filename) && !string.IsNullOrEmpty(overwritereadonly) && "TRUE|YES|ON".Split('|').Contains(overwritereadonly.ToUpper()))
            {
                // Make sure we can overwrite it
                dinfo.IsReadOnly = false;
            }

            // OpenOrCreate does not truncate by itself; the old content is cut by SetLength(0)
            // only after the response stream has been obtained, so a request that fails before
            // that leaves an existing file as it was.
            using (FileStream fileStream = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                try
                {
                    using (var responseStream = dataProvider.GetStreamAsync(AgentUtils.GetODataWithoutProjection(odata)).Result)
                    {
                        fileStream.SetLength(0);
                        responseStream.CopyTo(fileStream);
                    }
                    // The read-only attribute is set while the write stream is still open; it
                    // takes effect for later opens of the file.
                    if (!string.IsNullOrEmpty(setreadonly) && "TRUE|YES|ON".Split('|').Contains(setreadonly.ToUpper()))
                    {
                        dinfo.IsReadOnly = true;
                    }
                    logger.log("File saved to :" + filename);
                }
                catch (Exception responseStreamException)
                {
                    // The full exception, stack trace included, goes to the log, while the caller
                    // gets a new exception carrying only the message.
                    logger.log("Error in downloading file: " + responseStreamException);
                    throw new Exception("Error in downloading file: " + responseStreamException.Message);
                }

            }
        }

        // ifs.Upload(odata,filename, "YES"/"NO")
        public void Upload(string odata, string filename, string removefile)
        {
            AgentUtils.ValidateMandatoryParameter("odata", odata);
            // Prompt user to select a file, if no filename was specified
            if (string.IsNullOrEmpty(filename))
            {
                // An empty filename opens the file picker; the picked path then passes through the
                // same defaulting and checks as a given name.
                filename = ChooseLocalFile("Upload", null, null);
            }
            filename = AgentUtils.DefaultToDownloadFolder(filename);
            // Throws unless the path starts with a drive letter, exists, is not locked and is not
            // empty, so the upload never starts for a file that fails these checks.
            CheckUpload(filename);
            if ("detailed".Equals(logLevel)) logger.log($"Uploading: {filename} to {AgentUtils.GetProjectionUrlFromODataOrContext(odata, context.svc)}/{AgentUtils.GetODataWithoutProjection(odata)}");
            var finfo = new FileInfo(filename);
            if (finfo.Length > 0)
            {
                var dataProvider = new IFSOdataProvider(AgentUtils.GetProjectionUrlFromODataOrContext(odata, context.svc), logger);
                dataProvider.initializeConnection(context, true);
                var byteContent = new StreamContent(System.IO.File.OpenRead(filename));
                // The file is sent as a stream in a PATCH request together with its name and
                // length; a non-success status is raised as an exception carrying only the reason
                // phrase.
                var response = dataProvider.PatchAsync(AgentUtils.GetODataWithoutProjection(odata), byteContent, filename, finfo.Length);
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(response.ReasonPhrase);
                }
                if ("detailed".Equals(logLevel)) logger.log("Response:" + response.ToString());
            }
            else
            {
                throw new Exception("File empty!");
            }

            // Accepts TRUE, YES or ON in any case; File deletion throws on a read-only file, so
            // the attribute is cleared first.
            if (!string.IsNullOrEmpty(removefile) && "TRUE|YES|ON".Split('|').Contains(removefile.ToUpper()))
            {
                // Unset read-only protection if it was a temporary file
                var dinfo = new FileInfo(filename);
                dinfo.IsReadOnly = false;
                dinfo.Delete();
            }
        }

        public bool CheckUpload(String filename)
        {
            // The pattern requires a drive letter, a colon and a slash or backslash:
            // "C:\temp\a.pdf" and "c:/x" pass, while relative paths and UNC paths such as
            // "\\server\share\a.pdf" are rejected.
            if (Regex.IsMatch(filename, @"^[A-Za-z]:[\\\/].*") == false)
            {
                throw new Exception("Can not open file. Illegal path.");
            }
            else if (File.Exists(filename) == false) throw new Exception("Local file does not exist: " + filename);
            var finfo = new FileInfo(filename);
            // Lock test comes before the length test, so a file that is locked and empty is
            // reported as still open.
            if (IsFileWriteLocked(finfo)) throw new Exception("Local file is still open in another application: " + filename);
            if (finfo.Length==0) throw new Exception("File is empty!");
            return true;
        }

        //Support multiple file open separated by RS
        public void OpenFile(string filename)
        {
            // A name without RS gives a one-element array, so single and multiple names take the
            // same path.
            string[] filenames_arr = filename.Split(RS);
            string tmp_filename;
            int n = 0;
            while(n < filenames_arr.Length)
            {
                tmp_filename = filenames_arr[n];
                OpenFileS(tmp_filename);
                n++;
            }
        }


        public void OpenFileS(string filename)
        {
            AgentUtils.ValidateMandatoryParameter("filename", filename);
            filename = AgentUtils.DefaultToDownloadFolder(filename);
            // FileExists returns the strings "TRUE"/"FALSE", and it also counts a directory as
            // existing, so a directory path on a drive passes this check.
            if (Regex.IsMatch(filename, @"^[A-Za-z]:[\\\/].*") == false || FileExists(filename) == "FALSE")
            {
                throw new Exception("Can not open file. Illegal path.");
            }

            // UseShellExecute hands the path to the Windows shell, which opens it with the
            // application associated with its extension.
            var p = new Process()
            {
                StartInfo = {
                    FileName = filename,
                    UseShellExecute = true
                }
            };
            p.Start();

        }

        public void DownloadAndOpen(string odata, string filename, string setreadonly, string overwritereadonly)
        {
            AgentUtils.ValidateMandatoryParameter("odata", odata);
            AgentUtils.ValidateMandatoryParameter("filename", filename);

            // The same RS-joined filename string is passed to both calls, and each one resolves
            // every name to the download folder separately, so the files opened are the ones just
            // saved.
            Download(odata, filename, setreadonly, overwritereadonly);
            OpenFile(filename);
        }

        public void DownloadAndSend(string odata, string filename, string subject, string body, string setreadonly, string overwritereadonly)
        {
            AgentUtils.ValidateMandatoryParameter("odata", odata);
            AgentUtils.ValidateMandatoryParameter("filename", filename);
            AgentUtils.ValidateMandatoryParameter("subject", subject);
            AgentUtils.ValidateMandatoryParameter("body", body);

            Download(odata, filename, setreadonly, overwritereadonly);
            logger.log("file Name:" + filename);
            // The filename string goes on unchanged, so with RS separators it still holds every
            // downloaded name.
            SendEmailUsingOutlook(null, subject, body, filename);
        }

        public void SendLinks(string subject, string body)
        {
            AgentUtils.ValidateMandatoryParameter("subject", subject);
            AgentUtils.ValidateMandatoryParameter("body", body);
            SendEmailUsingOutlook(null, subject, body, null);
        }

        /// <summary>
        /// Adds one attachment per RS-separated name; each name is used as given, with no
        /// download-folder defaulting.
        /// </summary>
        private void AttachFile(MailMessage mail, string filename) 
        {
            string[] filenames_arr = filename.Split(RS);
            string tmp_filename;
            int n = 0;
            while (n < filenames_arr.Length)
            {
                tmp_filename = filenames_arr[n];
                mail.Attachments.Add(new Attachment(tmp_filename));
                n++;
            }
            
        }

        static void MailItem_onSend(ref bool Cancel)
        {
            mailWasSent = true;
        }

        static void MailItem_onClose(ref bool Cancel)
        {
            // Ending the context's message loop lets the thread blocked in that loop go on once
            // the mail window closes.
            _context.ExitThread();
        }

        public void DownloadAndPrint(string odata, string filename, string printpdfusingwindowsdefault = "False")
        {
            AgentUtils.ValidateMandatoryParameter("odata", odata);
            AgentUtils.ValidateMandatoryParameter("filename", filename);
            // Fixed flags: the file is never left read-only, and an existing read-only copy is
            // overwritten, so printing the same name twice replaces the earlier download.
            Download(odata, filename, "FALSE", "TRUE");
            Print(filename, printpdfusingwindowsdefault);
        }

        private void Print(string filename, string printpdfusingwindowsdefault = "False")
        {
            string[] filenames_arr = filename.Split(RS);
            string tmp_filename;
            int n = 0;
            while (n < filenames_arr.Length)
            {
                tmp_filename = filenames_arr[n];
                PrintS(tmp_filename, printpdfusingwindowsdefault);
                n++;
            }
        }
            
        
        

        private void PrintS(string filename, string printpdfusingwindowsdefault = "False")
        {
            filename = AgentUtils.DefaultToDownloadFolder(filename);
            var finfo = new FileInfo(filename);
            // The comparison is exact: empty or "False" selects the built-in PDF printing, while
            // any other text, including "false" or "TRUE", prints the PDF through the shell's
            // Print verb like other file types.
            if (finfo.Extension.ToLower().Equals(".pdf") && (printpdfusingwindowsdefault == "False" || string.IsNullOrEmpty(printpdfusingwindowsdefault)))
            {
                // Use build-in print handling for pdf (with optional pdfium support)
                var printHandler = new PrintHandler();
                // Passes no printer name and one copy to the built-in handler.
                printHandler.print(filename, null, 1, null, logger);
            }
            else
            {
                var psi = new ProcessStartInfo(filename);
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // The Print verb asks the associated application to print to the default printer,
                // with its window hidden where the application honours it.
                psi.Verb = "Print";
                Process.Start(psi); // will use default print handling
            }
        }

      


        public void DownloadAndPrintTo(string odata, string filename, string printer, string copies)
        {
            if (string.IsNullOrEmpty(copies))
            {
                copies = "1";
            }
            AgentUtils.ValidateMandatoryParameter("odata", odata);
            AgentUtils.ValidateMandatoryParameter("filename", filename);
            Download(odata, filename, "FALSE", "TRUE");
            // short.Parse throws for text that is not a number or exceeds 32767; an empty copies
            // value has already become "1".
            PrintTo(filename, printer, short.Parse(copies));
        }

        private void PrintTo(string filename, string printer, short copies)
        {
            // The original printer argument is passed to every file, so with an empty printer the
            // print dialog appears once per file rather than once in all.
            string[] filenames_arr = filename.Split(RS);
            string tmp_filename;
            int n = 0;
            while (n < filenames_arr.Length)
            {
                tmp_filename = filenames_arr[n];
                PrintToS(tmp_filename, printer, copies);
                n++;
            }
        }
        
        
        private void PrintToS(string filename, string printer, short copies)
        {
            filename = AgentUtils.DefaultToDownloadFolder(filename);
            using (PrintDialog pd = new PrintDialog())
            {
                if (string.IsNullOrEmpty(printer))
                {
                    // Need Form to bring dialogue on top
                    app.MainForm.Activate();
                    app.MainForm.Focus();
                    app.MainForm.TopMost = true;

                    // A chosen printer and copy count from the dialog replace the arguments; on
                    // Cancel the printer stays empty and the check below skips printing this file.
                    if (pd.ShowDialog(app.MainForm) == DialogResult.OK)
                    {
                        printer = pd.PrinterSettings.PrinterName;
                        copies = pd.PrinterSettings.Copies;
                    }
                }

                if (!string.IsNullOrEmpty(printer))
                {
                    var finfo = new FileInfo(filename);
                    if (finfo.Extension.ToLower().Equals(".pdf"))
                    {
                        // Got to the builtin print-handling for directprint of pdf-files: not dependent on associated applications
                        var printHandler = new PrintHandler();
                        printHandler.print(filename, printer, copies, null, logger);
                    }
                    else
                    {
                        var psi = new ProcessStartInfo(filename);
                        // The PrintTo verb takes the printer name as its argument, quoted so that
                        // names with spaces stay one argument.
                        psi.Arguments = $"\"{printer}\"";
                        psi.CreateNoWindow = true;
                        psi.WindowStyle = ProcessWindowStyle.Hidden;
                        psi.Verb = "PrintTo";
                        // One process is started per copy; a copies value of zero or less starts
                        // none.
                        for (short i = 0; i < copies; i++)
                        {
                            // IFS suggest to use one process per copy since some apps don't support multiple copies
                            Process.Start(psi); // will use printto handling of associated application
                        }
                    }
                }
            }
        }

        public string[] EnumeratePrinters()
        {
            var printers = new List<string>();
            foreach (string printerName in PrinterSettings.InstalledPrinters)
            {
                printers.Add(printerName);
            }
            return printers.ToArray();
        }

        public PrinterInfo GetPrinterInfo(string printer)
        {
            AgentUtils.ValidateMandatoryParameter("printer", printer);
            var ps = new PrinterSettings();
            ps.PrinterName = printer;
            var pi = new PrinterInfo();
            var b = new System.Text.StringBuilder();
            // Each tray is written as RawKind;Kind;SourceName and trays are joined by commas, for
            // example "7;AutomaticFeed;Automatically Select,1;Upper;Tray 1".
            foreach (PaperSource source in ps.PaperSources)
            {
                if (b.Length > 0)
                {
                    b.Append(",");
                }
                b.Append(source.RawKind);
                b.Append(";");
                b.Append(source.Kind);
                b.Append(";");
                b.Append(source.SourceName);
            }
            pi.Trays = b.ToString();
            b.Clear();
            foreach (PaperSize size in ps.PaperSizes)
            {
                if (b.Length > 0)
                {
                    b.Append(",");
                }
                b.Append(size.PaperName);
            }
            pi.Sizes = b.ToString();
            pi.Name = ps.PrinterName;
            pi.DefaultPrinter = ps.IsDefaultPrinter;
            pi.CanDuplex = ps.CanDuplex;
            // IsValid is false when the given name does not match an installed printer; the other
            // values are then not read from that printer.
            pi.Valid = ps.IsValid;
            pi.SupportsColor = ps.SupportsColor;

            return pi;
        }

        public void ShowBalloon(string title, string message)
        {
            AgentUtils.ValidateMandatoryParameter("title", title);
            AgentUtils.ValidateMandatoryParameter("message", message);
            // The 500 ms value is only the requested display time; Windows applies its own limits
            // to balloon durations.
            app.notifyIcon.ShowBalloonTip(500, title, message, ToolTipIcon.Info);
        }

        public void Wait(string time)
        {
            AgentUtils.ValidateMandatoryParameter("time", time);
            // The time is in milliseconds and blocks the calling thread; int.Parse throws for
            // non-numeric text.
            Thread.Sleep(int.Parse(time));
        }

        public string FileExists(string path)
        {
            AgentUtils.ValidateMandatoryParameter("path", path);
            // Returns strings rather than a bool, and a directory counts as existing just like a
            // file.
            return (System.IO.File.Exists(path) || System.IO.Directory.Exists(path)) ? "TRUE" : "FALSE";
        }

        public void RunLocalMacro(string function, string id, string filename, string path, string attr, string checkinpath = null)
        {
            if ("detailed".Equals(logLevel)) logger.log($"RunLocalMacro: function = {function}, id = {id}, filename = {filename}, path = {path}, attr = {attr}, checkinpath = {checkinpath}");
            AgentUtils.ValidateMandatoryParameter("function", function);
            AgentUtils.ValidateMandatoryParameter("id", id);
            AgentUtils.ValidateMandatoryParameter("filename", filename);
            AgentUtils.ValidateMandatoryParameter("path", path);
            // Fetch the macro code
            string odata = $"GetMacroCode(MacroId={id})";
            // Keeps everything before the first "/main/" in the page URL and appends the fixed
            // DocumentHome path; if url has no "/main/", IndexOf returns -1 and Substring throws.
            String baseUrl = context.url.Substring(0, context.url.IndexOf("/main/")) + "/main/ifsapplications/projection/v1/DocumentHome.svc";
            var dataProvider = new IFSOdataProvider(AgentUtils.GetProjectionUrlFromODataOrContext(odata, baseUrl), logger);
            // The second argument is false here, while downloads and uploads pass true.
            dataProvider.initializeConnection(context, false);
            var response = dataProvider.GetAsync(AgentUtils.GetODataWithoutProjection(odata)).Result;
            if ("detailed".Equals(logLevel)) logger.log("Response:" + response.ToString());
            String content = response.Content.ReadAsStringAsync().Result;
            dynamic resObj = Newtonsoft.Json.JsonConvert.DeserializeObject(content);
            ScriptMgr actScript = new ScriptMgr();
            // The JSON reply carries the macro source in its "value" property; the cast throws if
            // that property is not a string.
            actScript.AddCode((string)resObj.value);

            //Add Ifs attributes
            if (!string.IsNullOrEmpty(attr))
            {
                actScript.ScriptValues.AddAttrs(attr);
            }

            // Additional ClientScriptValues provided by Client;
            // Some are set anyway by IFS Launcher, no clue why, so we do the same
            ScriptValues clientScriptValues = new ScriptValues();
            // LOCAL_FILE_COUNT is "1" because only LOCAL_FILE_1 is supplied; paths get a trailing
            // backslash so that the macro can append file names directly.
            clientScriptValues.Add("LOCAL_FILE_1", filename);
            clientScriptValues.Add("CHECK_OUT_PATH", EnsureBackSlashAtEnd(path));
            clientScriptValues.Add("LOCAL_FILE_COUNT", "1");
            clientScriptValues.Add("EXTERNAL_VIEWER","");
            clientScriptValues.Add("REDLINE_VIEWER", "");
            if (!string.IsNullOrEmpty(checkinpath))
            {
                clientScriptValues.Add("CHECK_IN_PATH", EnsureBackSlashAtEnd(checkinpath));
            }
            actScript.ClientScriptValues = clientScriptValues;

            app.MainForm.Activate();
            app.MainForm.Focus();
            app.MainForm.TopMost = true;
            // Runs the named function of the loaded code as VBScript, on the calling thread, after
            // the main form is brought to the front so that macro windows appear above other
            // applications.
            actScript.RunScript(function, "VBScript");
        }

        // Relevant for offline Docman with check-out cancels: Frees up the file for new download by removing the
        // file from the local machine, provided the file is not checked out any more
        public void RemoveCheckedOutFile(string docclass, string docno, string docsheet, string docrev)
        {
            AgentUtils.ValidateMandatoryParameter("docclass", docclass);
            AgentUtils.ValidateMandatoryParameter("docno", docno);
            AgentUtils.ValidateMandatoryParameter("docsheet", docsheet);
            AgentUtils.ValidateMandatoryParameter("docrev", docrev);
            //Find the file...
            string odata = $"GetCheckedOutFilename(DocClass='{docclass.Replace("'", "''")}',DocNo='{docno.Replace("'", "''")}',DocSheet='{docsheet.Replace("'", "''")}',DocRev='{docrev.Replace("'", "''")}')";
            String baseUrl = context.url.Substring(0, context.url.IndexOf("/main/")) + "/main/ifsapplications/projection/v1/DocumentHome.svc";
            var dataProvider = new IFSOdataProvider(AgentUtils.GetProjectionUrlFromODataOrContext(odata, baseUrl), logger);
            dataProvider.initializeConnection(context, false);
            var response = dataProvider.GetAsync(AgentUtils.GetODataWithoutProjection(odata)).Result;
            String content = response.Content.ReadAsStringAsync().Result;
            dynamic resObj = Newtonsoft.Json.JsonConvert.DeserializeObject(content);
            // filename will be null if the file is not checked out any more
            if (resObj == null)
            {
                //This is just informational
            }
            else
            {
                string filename = (string)resObj.value;
                // A missing local file is not an error; only an existing file that is still locked
                // raises an exception.
                if (!string.IsNullOrEmpty(filename) && File.Exists(filename))
                {
                    if (!IsFileWriteLocked(new FileInfo(filename)))
                    {
                        File.Delete(filename);
                    }
                    else
                    {
                        throw new Exception("Local file is still open in another application: " + filename);
                    }
                }
            }
        }

        protected virtual bool IsFileWriteLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                // Read-only files skip the open and are reported as not locked, since a write open
                // on them would fail for a different reason.
                if (!file.IsReadOnly)
                {
                    // Opening for write with FileShare.None fails with IOException while any other
                    // handle is open, which is taken as locked; a successful open is closed again
                    // in finally.
                    stream = file.Open(FileMode.Open, FileAccess.Write, FileShare.None);
                }
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                if (stream != null) stream.Close();
            }

            //file is not locked
            return false;
        }

        private string EnsureBackSlashAtEnd(String path)
        {
            // Paths such as "C:\tmp" become "C:\tmp\"; a path that already ends in a backslash is
            // returned unchanged, and a forward slash at the end still gets a backslash added.
            if (path.EndsWith("\\") == false)
            {
                path = path + "\\";
            }
            return path;
        }
    }
}
