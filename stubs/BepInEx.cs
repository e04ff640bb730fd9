// Stand-in for the BepInEx mod loader's API (BepInEx, BepInEx.Configuration, BepInEx.Logging): only the members the plug-in and the example host call.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }

        public string Name { get; }

        public string Version { get; }
    }

    /// <summary>
    /// ConfigPath has a public setter here, defaulting to BepInEx/config under the working
    /// directory. In BepInEx the loader sets it and a plug-in cannot.
    /// </summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } =
            Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (info == null)
            {
                throw new InvalidOperationException(
                    $"Plug-in type {GetType().FullName} has no {nameof(BepInPlugin)} attribute.");
            }

            // The config is saved as soon as the plug-in is constructed (saveOnInit true), so a
            // settings file appears even before any Bind; BepInEx's own BaseUnityPlugin opens it
            // with saveOnInit false. The log source is also just created here, not made through
            // Logger.CreateLogSource.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    internal interface IConfigEntryWriter
    {
        string Section { get; }

        string Key { get; }

        string Description { get; }

        Type SettingType { get; }

        string DefaultValueText { get; }

        string ValueText { get; }
    }

    public class ConfigFile
    {
        private sealed class OrphanValue
        {
            public string Section;
            public string Key;
            public string Value;
        }

        private readonly object _sync = new object();
        private readonly List<IConfigEntryWriter> _entries = new List<IConfigEntryWriter>();
        private readonly List<OrphanValue> _orphans = new List<OrphanValue>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Load();
            }

            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry;
            lock (_sync)
            {
                foreach (var existing in _entries)
                {
                    if (existing.Section == section && existing.Key == key)
                    {
                        if (existing is ConfigEntry<T> typed)
                        {
                            return typed;
                        }

                        throw new InvalidOperationException(
                            $"Setting [{section}] {key} is already bound with type {existing.SettingType.Name}.");
                    }
                }

                entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
                int orphanIndex = FindOrphan(section, key);
                if (orphanIndex >= 0)
                {
                    if (ValueConverter.TryParse(_orphans[orphanIndex].Value, out T parsed))
                    {
                        entry.SetValueSilently(parsed);
                    }

                    _orphans.RemoveAt(orphanIndex);
                }

                _entries.Add(entry);
            }

            if (SaveOnConfigSet)
            {
                Save();
            }

            return entry;
        }

        public void Save()
        {
            lock (_sync)
            {
                var sections = new List<string>();
                foreach (var entry in _entries)
                {
                    if (!sections.Contains(entry.Section))
                    {
                        sections.Add(entry.Section);
                    }
                }

                foreach (var orphan in _orphans)
                {
                    if (!sections.Contains(orphan.Section))
                    {
                        sections.Add(orphan.Section);
                    }
                }

                sections.Sort(StringComparer.Ordinal);

                var text = new StringBuilder();
                foreach (var section in sections)
                {
                    text.Append('[').Append(section).Append("]\n\n");

                    foreach (var entry in _entries)
                    {
                        if (entry.Section != section)
                        {
                            continue;
                        }

                        if (!string.IsNullOrEmpty(entry.Description))
                        {
                            string description = entry.Description.Replace("\r\n", "\n").Replace("\n", "\n## ");
                            text.Append("## ").Append(description).Append('\n');
                        }

                        text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                        text.Append("# Default value: ").Append(entry.DefaultValueText).Append('\n');
                        text.Append(entry.Key).Append(" = ").Append(entry.ValueText).Append("\n\n");
                    }

                    bool wroteOrphan = false;
                    foreach (var orphan in _orphans)
                    {
                        if (orphan.Section != section)
                        {
                            continue;
                        }

                        text.Append(orphan.Key).Append(" = ").Append(orphan.Value).Append('\n');
                        wroteOrphan = true;
                    }

                    if (wroteOrphan)
                    {
                        text.Append('\n');
                    }
                }

                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        private void Load()
        {
            lock (_sync)
            {
                string section = string.Empty;
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }

                    int equals = line.IndexOf('=');
                    if (equals <= 0)
                    {
                        continue;
                    }

                    string key = line.Substring(0, equals).Trim();
                    string value = line.Substring(equals + 1).Trim();
                    int index = FindOrphan(section, key);
                    if (index >= 0)
                    {
                        _orphans[index].Value = value;
                    }
                    else
                    {
                        _orphans.Add(new OrphanValue { Section = section, Key = key, Value = value });
                    }
                }
            }
        }

        private int FindOrphan(string section, string key)
        {
            for (int i = 0; i < _orphans.Count; i++)
            {
                if (_orphans[i].Section == section && _orphans[i].Key == key)
                {
                    return i;
                }
            }

            return -1;
        }
    }

    public class ConfigEntry<T> : IConfigEntryWriter
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            _file = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }

                _value = value;
                if (_file.SaveOnConfigSet)
                {
                    _file.Save();
                }
            }
        }

        public T DefaultValue { get; }

        public string Description { get; }

        public string Section { get; }

        public string Key { get; }

        Type IConfigEntryWriter.SettingType => typeof(T);

        string IConfigEntryWriter.DefaultValueText => ValueConverter.ToText(DefaultValue);

        string IConfigEntryWriter.ValueText => ValueConverter.ToText(_value);

        internal void SetValueSilently(T value)
        {
            _value = value;
        }
    }

    internal static class ValueConverter
    {
        public static string ToText<T>(T value)
        {
            object boxed = value;
            switch (boxed)
            {
                case null:
                    return string.Empty;
                case string text:
                    return text;
                case bool flag:
                    return flag ? "true" : "false";
                case float single:
                    return single.ToString(CultureInfo.InvariantCulture);
                case double number:
                    return number.ToString(CultureInfo.InvariantCulture);
                case Enum enumValue:
                    return enumValue.ToString();
                default:
                    return Convert.ToString(boxed, CultureInfo.InvariantCulture);
            }
        }

        public static bool TryParse<T>(string text, out T value)
        {
            value = default;
            try
            {
                Type type = typeof(T);
                object parsed;
                if (type.IsEnum)
                {
                    parsed = Enum.Parse(type, text, true);
                }
                else if (type == typeof(string))
                {
                    parsed = text;
                }
                else if (type == typeof(bool))
                {
                    parsed = bool.Parse(text);
                }
                else if (type == typeof(float))
                {
                    parsed = float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                else if (type == typeof(double))
                {
                    parsed = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                else if (type == typeof(int))
                {
                    parsed = int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
                }
                else
                {
                    parsed = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }

                value = (T)parsed;
                return true;
            }
            catch (Exception exception) when (exception is FormatException
                || exception is ArgumentException
                || exception is OverflowException
                || exception is InvalidCastException)
            {
                return false;
            }
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = 63,
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }

        public LogLevel Level { get; }

        public ManualLogSource Source { get; }

        public override string ToString()
        {
            return $"[{Level,-7}:{Source.SourceName,10}] {Data}";
        }
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static List<ILogListener> Listeners { get; } = new List<ILogListener>();
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// Events go straight to every listener in Logger.Listeners. In BepInEx a ManualLogSource
        /// raises its LogEvent and reaches listeners only after it is added to Logger.Sources, so
        /// here even an unregistered source is heard.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            ILogListener[] listeners;
            lock (Logger.Listeners)
            {
                listeners = Logger.Listeners.ToArray();
            }

            var eventArgs = new LogEventArgs(data, level, this);
            foreach (var listener in listeners)
            {
                listener.LogEvent(this, eventArgs);
            }
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogMessage(object data) => Log(LogLevel.Message, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// Every level is written in plain text; BepInEx's console listener drops levels outside
        /// its configured displayed set and colours its output.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            Console.Out.WriteLine(eventArgs.ToString());
        }
    }
}
