// Stand-in for MelonLoader: the attributes the loader finds a mod by, MelonMod, the logger
// (to standard output), MelonPreferences (saved to UserData/MelonPreferences.cfg and read back
// when an entry is created) and MelonEnvironment.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MelonLoader.Utils;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type; Name = name; Version = version;
        }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { }
    }

    public abstract class MelonMod
    {
        /// <summary>Set by the loader before OnInitializeMelon.</summary>
        public MelonLogger.Instance LoggerInstance { get; set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateUpdate() { }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            /// <summary>
            /// Writes only to standard output, with no timestamp, colour or log file, unlike
            /// MelonLoader.
            /// </summary>
            public void Msg(string text) => Console.WriteLine("[" + _name + "] " + text);
            public void Warning(string text) => Console.WriteLine("[" + _name + "] [Warning] " + text);
        }
    }

    public static class MelonPreferences
    {
        internal static readonly List<MelonPreferences_Category> Categories = new();
        private static Dictionary<string, string> _saved;
        private static string File => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        /// <summary>Saved values by "category.entry", read from the file once.</summary>
        internal static Dictionary<string, string> Saved()
        {
            if (_saved != null) return _saved;
            _saved = new Dictionary<string, string>();
            if (!System.IO.File.Exists(File)) return _saved;
            string cat = "";
            foreach (string raw in System.IO.File.ReadAllLines(File))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                // The file is read as bracketed category names and plain key = value lines, with
                // no TOML quoting or escaping, unlike MelonLoader's TOML file. A later duplicate
                // key overwrites an earlier one.
                if (line.StartsWith("[") && line.EndsWith("]")) cat = line.Substring(1, line.Length - 2);
                else if (eq > 0) _saved[cat + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return _saved;
        }

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var c = new MelonPreferences_Category(identifier);
            Categories.Add(c);
            return c;
        }

        /// <summary>Writes every entry of every category.</summary>
        public static void Save()
        {
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            var lines = new List<string>();
            foreach (var c in Categories)
            {
                lines.Add("[" + c.Identifier + "]");
                lines.AddRange(c.Entries.Select(e => e.Identifier + " = " + Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)));
                lines.Add("");
            }
            System.IO.File.WriteAllLines(File, lines);
        }
    }

    public class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();
        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }
        public string Identifier { get; }

        /// <summary>A new entry, holding its saved value when the file has one.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null)
        {
            var e = new MelonPreferences_Entry<T> { Identifier = identifier, Value = default_value };
            if (MelonPreferences.Saved().TryGetValue(Identifier + "." + identifier, out string s))
                e.Value = (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture);
            Entries.Add(e);
            return e;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public abstract object BoxedValue { get; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public override object BoxedValue => Value;
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>UserData under the current folder, as beside the game.</summary>
        public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
