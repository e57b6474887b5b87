// Stand-in for the BepInEx 5 loader: plugin base class, paths, the config file and the log sources and listeners.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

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
        /// <summary>
        /// Version stays a plain string in this stub, while BepInEx parses it into a
        /// System.Version.
        /// </summary>
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// This stub roots the folder at the current working directory, while BepInEx roots it at
        /// the game's own folder whatever the working directory is.
        /// </summary>
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plugin class without BepInPlugin fails here with a NullReferenceException, while
            // BepInEx throws an exception that names the missing attribute.
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            BepInEx.Logging.Logger.Sources.Add(Logger);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal Type SettingType;
        internal object Default;
        public abstract object BoxedValue { get; set; }
        internal ConfigFile File;

        internal static string Write(object v) => v switch
        {
            float f => f.ToString(CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
            _ => v?.ToString() ?? "",
        };

        internal static object Read(string text, Type type)
        {
            text = text.Trim();
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(string)) return text;
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public T DefaultValue => (T)Default;

        public T Value
        {
            get => value;
            set
            {
                // This stub rewrites the whole file on every assignment, even when the value is
                // unchanged, while BepInEx skips equal values, raises SettingChanged and saves
                // only when SaveOnConfigSet is on.
                this.value = value;
                File.Save();
            }
        }

        public override object BoxedValue { get => value; set => Value = (T)value; }

        internal void Load(T v) => value = v;
    }

    /// <summary>Reads [Section] and "Key = Value" lines; writes every bound entry with its description and default.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> read = new();
        private readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (System.IO.File.Exists(path)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        private void Reload()
        {
            var section = "";
            foreach (var raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var eq = line.IndexOf('=');
                if (eq > 0) read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry in this stub, while
            // BepInEx returns the first entry. Save here writes only bound entries, so keys read
            // from the file but never bound are dropped, while BepInEx writes such orphaned
            // entries back.
            var entry = new ConfigEntry<T>
            {
                Section = section, Key = key, Description = description, SettingType = typeof(T), Default = defaultValue, File = this,
            };
            var v = defaultValue;
            var found = read.TryGetValue((section, key), out var text);
            if (found)
            {
                try { v = (T)ConfigEntryBase.Read(text, typeof(T)); }
                catch (Exception) { v = defaultValue; }
            }
            entry.Load(v);
            entries.Add(entry);
            if (!found) Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    sb.Append("## ").Append(e.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Write(e.Default)).Append('\n');
                    if (e.SettingType.IsEnum)
                        sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(ConfigEntryBase.Write(e.BoxedValue)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            foreach (var listener in Logger.Listeners.ToList()) listener.LogEvent(this, args);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void Dispose() => Logger.Sources.Remove(this);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ILogSource> Sources { get; } = new List<ILogSource>();
    }

    /// <summary>Writes every log event to the console, as the loader's console window does.</summary>
    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
        public void Dispose() { }
    }
}
