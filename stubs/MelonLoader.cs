// Stand-in for MelonLoader, the mod loader: MelonMod and the callbacks the mod overrides, its
// logger, MelonInfo, the registered mods, preferences kept as TOML in UserData/MelonPreferences.cfg,
// and coroutines. Whoever plays the loader's part creates the mod and calls its callbacks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    public abstract class MelonTypeBase<T>
    {
        public static readonly List<T> RegisteredMelons = new List<T>();
    }

    public abstract class MelonMod : MelonTypeBase<MelonMod>
    {
        private MelonLogger.Instance logger;

        /// <summary>
        /// Set by the loader from the assembly's MelonInfo.
        /// </summary>
        public MelonInfoAttribute Info { get; set; }

        public MelonLogger.Instance LoggerInstance => logger ??= new MelonLogger.Instance(Info != null ? Info.Name : GetType().Name);

        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnPreferencesSaved()
        {
        }

        public virtual void OnPreferencesLoaded()
        {
        }

        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
        }

        public virtual void OnFixedUpdate()
        {
        }
    }

    public static class MelonLogger
    {
        /// <summary>
        /// Writes to the console, each line prefixed with the mod's name.
        /// </summary>
        public sealed class Instance
        {
            private readonly string name;

            public Instance(string name)
            {
                this.name = name;
            }

            public void Msg(string text)
            {
                Console.WriteLine($"[{name}] {text}");
            }

            public void Warning(string text)
            {
                Console.WriteLine($"[{name}] [WARNING] {text}");
            }
        }
    }

    public static class MelonPreferences
    {
        private static readonly string FilePath = Path.Combine("UserData", "MelonPreferences.cfg");
        private static readonly List<MelonPreferences_Category> categories = new List<MelonPreferences_Category>();

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            MelonPreferences_Category category = new MelonPreferences_Category(identifier, ReadTable(identifier));
            categories.Add(category);
            return category;
        }

        /// <summary>
        /// Writes every entry to the file, then tells each registered mod.
        /// </summary>
        public static void Save()
        {
            TomlDocument document = TomlDocument.CreateEmpty();
            foreach (MelonPreferences_Category category in categories)
            {
                TomlTable table = new TomlTable();
                foreach (MelonPreferences_Entry entry in category.entries)
                    entry.Write(table);
                document.PutValue(category.identifier, table);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, document.SerializedValue);

            foreach (MelonMod mod in MelonMod.RegisteredMelons)
                mod.OnPreferencesSaved();
        }

        /// <summary>
        /// Reads the file into the entries, then tells each registered mod.
        /// </summary>
        public static void Load()
        {
            foreach (MelonPreferences_Category category in categories)
            {
                TomlTable table = ReadTable(category.identifier);
                if (table == null) continue;
                foreach (MelonPreferences_Entry entry in category.entries)
                    entry.Read(table);
            }

            foreach (MelonMod mod in MelonMod.RegisteredMelons)
                mod.OnPreferencesLoaded();
        }

        private static TomlTable ReadTable(string identifier)
        {
            if (!File.Exists(FilePath)) return null;
            TomlDocument document = TomlParser.ParseFile(FilePath);
            return document.ContainsKey(identifier) ? document.GetSubTable(identifier) : null;
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly string identifier;
        internal readonly List<MelonPreferences_Entry> entries = new List<MelonPreferences_Entry>();
        private readonly TomlTable stored;

        internal MelonPreferences_Category(string identifier, TomlTable stored)
        {
            this.identifier = identifier;
            this.stored = stored;
        }

        /// <summary>
        /// An entry whose key the file already holds takes the stored value.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName)
        {
            MelonPreferences_Entry<T> entry = new MelonPreferences_Entry<T>(identifier, defaultValue);
            if (stored != null) entry.Read(stored);
            entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        internal abstract void Read(TomlTable table);
        internal abstract void Write(TomlTable table);
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        private readonly string identifier;

        internal MelonPreferences_Entry(string identifier, T defaultValue)
        {
            this.identifier = identifier;
            Value = defaultValue;
        }

        public T Value { get; set; }

        internal override void Read(TomlTable table)
        {
            if (table.TryGetValue(identifier, out TomlValue stored)) Value = TomletMain.To<T>(stored);
        }

        internal override void Write(TomlTable table)
        {
            // A float goes through decimal so that 0.6 is written as 0.6, not as its binary
            // double expansion.
            object boxed = Value is float f ? (double)(decimal)f : Value;
            table.PutValue(identifier, TomletMain.ValueFrom(boxed.GetType(), boxed));
        }
    }

    public static class MelonCoroutines
    {
        /// <summary>
        /// The stand-in has no frame loop, so the routine runs through all of its frames at once.
        /// </summary>
        public static object Start(IEnumerator routine)
        {
            while (routine.MoveNext())
            {
            }
            return routine;
        }
    }
}
