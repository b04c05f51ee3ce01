// Stand-in for Ifs.Application.Docman.MacroManagement, the VBScript macro host, which no registry serves.
// RunScript fails as a script error would when the code defines no Function or Sub of that name; otherwise
// it appends one line to macros.log beside the agent: the function, the language and every value it was given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ifs.Application.Docman.MacroManagement
{
    public class ScriptValues
    {
        internal readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();

        public void Add(string name, string value)
        {
            values.Add(new KeyValuePair<string, string>(name, value));
        }

        // name and value separated by char 31, each pair ended by char 30
        public void AddAttrs(string attrs)
        {
            foreach (string pair in attrs.Split(new[] { (char)30 }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split((char)31);
                Add(parts[0], parts.Length > 1 ? parts[1] : "");
            }
        }
    }

    public class ScriptMgr
    {
        private string code = "";

        public ScriptValues ScriptValues { get; } = new ScriptValues();
        public ScriptValues ClientScriptValues { get; set; } = new ScriptValues();

        public void AddCode(string code)
        {
            this.code += code + "\n";
        }

        public void RunScript(string function, string language)
        {
            if (!Regex.IsMatch(code, @"^\s*((Public|Private)\s+)?(Function|Sub)\s+" + Regex.Escape(function) + @"\b", RegexOptions.IgnoreCase | RegexOptions.Multiline))
            {
                throw new Exception($"Script error: {function} is not defined.");
            }
            var values = ScriptValues.values.Concat(ClientScriptValues.values).Select(v => v.Key + "=" + v.Value);
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "macros.log"),
                string.Join("\t", new[] { function, language }.Concat(values)) + Environment.NewLine);
        }
    }
}
