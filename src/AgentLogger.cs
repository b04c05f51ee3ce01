/*
 * Appends timestamped messages to a log file kept next to the executing assembly, and mirrors each
 * line into an in-memory buffer that getLastEntries hands out and empties. The string-array and
 * exception overloads first flatten their input into one multi-line message, then go through the
 * single-string log. Writes and buffer access share one static lock, and a write that pushes the
 * file past 5 MB renames it aside so the next write starts a fresh file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.IO;

namespace IFSAurenaAgent
{
    public class AgentLogger
    {
		private string logFile;
		/// <summary>
		/// Static, so every logger instance serialises on it even though each has its own buffer.
		/// </summary>
		private static readonly object threadlock = new object();
		private List<string> buffer = new List<string>();

		public AgentLogger()
		{
			logFile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + "IFSAurenaAgent.log";
		}

		public void log(string msg)
		{
			if (logFile == null) return;
			lock (threadlock)
			{
				using (StreamWriter w = File.AppendText(logFile))
				{
					string _msg = String.Format("{0:G}: {1}", DateTime.Now, msg);
					w.WriteLine(_msg);
					buffer.Add(_msg);
					// Trimming only takes effect past 100 entries, dropping the oldest until 100
					// remain.
					if (buffer.Count > 10)
					{
						while (buffer.Count > 100)
						{
							buffer.RemoveAt(0);
						}
					}
				}
				long length = new System.IO.FileInfo(logFile).Length;
				if (length > 1024 * 1024 * 5) //Greater than 5MB
				{
					// Runs while the lock is held; the nested log call inside newLogFile re-enters
					// the same lock on this thread.
					newLogFile();
				}
			}
		}

		public void log(string[] msgs)
		{
			if (logFile == null) return;
			StringBuilder strb = new StringBuilder();
			foreach (string msg in msgs)
			{
				strb.Append(msg.Trim());
				strb.Append("\n");
			}
			log(strb.ToString().Trim());
		}

		public void log(Exception ex)
		{
			if (logFile == null) return;
			List<string> msgs = new List<string>();
			log(FindMessages(msgs, ex));
		}

		/// <summary>
		/// Find all exception messages in inner chain.
		/// </summary>
		/// <param name="msgs"></param>
		/// <param name="ex"></param>
		/// <returns></returns>
		public string FindMessages(List<string> msgs, Exception ex)
		{
			if (ex.Message != null && ex.Message != "")
			{
				msgs.Add(ex.Message);
			}
			if (ex.InnerException != null)
			{
				FindMessages(msgs, ex.InnerException);
			}
			StringBuilder strb = new StringBuilder();
			foreach (string msg in msgs)
			{
				strb.Append(msg.Trim());
				strb.Append("\n");
			}
			return strb.ToString().Trim();
		}

		public string[] getLastEntries()
        {
			lock (threadlock)
			{
				string[] last = buffer.ToArray();
				buffer.Clear();
				return last;
			}
        }

		public string[] getFullLog()
        {
			return File.ReadAllLines(logFile);
        }

		public string LogFile()
        {
			return logFile;
        }

		public void newLogFile()
        {
			int i = 1;
			// The rollover name takes the first unused numeric suffix, e.g. IFSAurenaAgent.log_1,
			// or _2 if _1 exists.
			string next = logFile + "_" + i;
			while (File.Exists(next))
			{
				i++;
				next = logFile + "_" + i;
			}
			File.Move(logFile, next);
			log("New log file created.");
		}
	}
}
