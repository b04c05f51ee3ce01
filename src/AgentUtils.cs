/*
 * Turns user-supplied file names into usable paths, rebuilds projection service URLs from OData
 * paths that name their own .svc, and reads the installed Chrome version from the current user's
 * registry.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace IFSAurenaAgent
{
    internal static class AgentUtils
	{
		internal static void ValidateMandatoryParameter(string paramname, string param)
		{
			if (string.IsNullOrEmpty(param))
			{
				throw new Exception("Missing or empty mandatory parameter: " + paramname);
			}
		}

		internal static string DefaultToDownloadFolder(string filename)
		{
			filename = sanitizeFilename(filename);
			// A name with no colon and no leading double slash is treated as relative and placed
			// under Downloads, e.g. "reports/a.txt" becomes Downloads + "\reports\a.txt".
			if (filename.IndexOf(':') < 0 && !filename.StartsWith("\\\\") && !filename.StartsWith("//"))
			{
				string download = KnownFolders.GetPath(KnownFolder.Downloads);
				return download + (@"\/".Contains(filename[0].ToString()) ? filename : System.IO.Path.DirectorySeparatorChar + filename);
			}
			else
				return filename;
		}

		private static string sanitizeFilename(string filename)
		{
			if (!filename.ToLower().StartsWith("file://"))
			{
				filename = filename.Replace('/', '\\');
				// Doubling a leading UNC prefix keeps it as two backslashes after the next line
				// collapses every doubled backslash to one.
				if (filename.StartsWith("\\\\")) filename = "\\\\" + filename;
				filename = filename.Replace("\\\\", "\\");
			}

			string invalid = Regex.Escape(new string(System.IO.Path.GetInvalidPathChars()));
			// Runs of invalid path characters become "_", and trailing dots become one "_", so
			// "a.txt.." ends as "a.txt_".
			string pattern = string.Format(@"([{0}]*\.+$)|([{0}]+)", invalid);
			return Regex.Replace(filename, pattern, "_");
		}

		internal static string GetProjectionUrlFromODataOrContext(string oDataUrl, string contextSvc)
		{
			// With contextSvc ".../v1/Foo.svc" and oDataUrl "Bar.svc/Entities", the result is
			// ".../v1/Bar.svc"; an oDataUrl not starting with a .svc segment returns contextSvc
			// unchanged.
			return ODataUrlStartsWithProjectionName(oDataUrl)
				?   GetBaseUrl(contextSvc) + GetProjectionNameFromODataUrl(oDataUrl)
				:   contextSvc;
		}

		private static string GetBaseUrl(string contextSvc)
		{
			// The greedy match keeps everything up to the last slash before a trailing
			// letters-only .svc name; without a match the group is empty.
			return new Regex(@"(https?://.*/)[A-Za-z]+\.svc$")
					.Match(contextSvc)
					.Groups[1].ToString();
		}

		private static bool ODataUrlStartsWithProjectionName(string oDataUrl)
		{
			return GetProjectionMatchFromODataUrl(oDataUrl).Success;
		}

		private static string GetProjectionNameFromODataUrl(string oDataUrl)
		{
			return GetProjectionMatchFromODataUrl(oDataUrl)
				.Groups[1].ToString();
		}

		private static Match GetProjectionMatchFromODataUrl(string oDataUrl)
		{
			return new Regex(@"^([A-Za-z]+\.svc)/(.*)")
				   .Match(oDataUrl);
		}

		internal static string GetODataWithoutProjection(string oDataUrl)
		{
			// Group 2 is everything after the first slash, so "Bar.svc/Entities" yields
			// "Entities".
			return ODataUrlStartsWithProjectionName(oDataUrl)
					? GetProjectionMatchFromODataUrl(oDataUrl).Groups[2].ToString()
					: oDataUrl;
		}

		internal static string GetChromeVersion()
        {
			var key = @"HKEY_CURRENT_USER\Software\Google\Chrome\BLBeacon";
			// Returns null when the key or value is absent.
			return (string)Registry.GetValue(key, "version", null);
		}
	}
}
