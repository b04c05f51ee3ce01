/*
 * Maps each KnownFolder value to the user-profile subfolder of the same name, e.g. Downloads to
 * profile/Downloads.
 */
using System;
using System.IO;

namespace IFSAurenaAgent
{
    public enum KnownFolder
    {
        Desktop,
        Documents,
        Downloads,
        Music,
        Pictures,
        Videos
    }

    public static class KnownFolders
    {
        public static string GetPath(KnownFolder folder)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), folder.ToString());
        }
    }
}
