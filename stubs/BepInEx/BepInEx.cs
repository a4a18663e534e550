// Stand-in for BepInEx: plugin attributes, BaseUnityPlugin, paths, configuration, logging and the chainloader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
	public abstract partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
	{
		public PluginInfo Info { get; }
		protected ManualLogSource Logger { get; }
		public ConfigFile Config { get; }

		protected BaseUnityPlugin()
		{
			// A plugin class without BepInPlugin fails here with a NullReferenceException, whereas
			// BepInEx throws an InvalidOperationException saying the attribute is missing.
			var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
			if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
				Chainloader.PluginInfos[metadata.GUID] = info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
			info.Instance = this;
			Info = info;
			Logger = Logging.Logger.CreateLogSource(metadata.Name);
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public partial class BepInPlugin : Attribute
	{
		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }
		public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public partial class BepInDependency : Attribute
	{
		public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
		public string DependencyGUID { get; }
		public DependencyFlags Flags { get; }
		public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
	}

	public static partial class Paths
	{
		/// <summary>
		/// These setters are public so the host can move both folders under its own root. In
		/// BepInEx the loader fixes these paths and plugins cannot set them.
		/// </summary>
		public static string PluginPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "plugins");
		public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
	}

	public partial class PluginInfo
	{
		public BepInPlugin Metadata { get; set; }
		public BaseUnityPlugin Instance { get; set; }
		public string Location { get; set; }
	}
}
namespace BepInEx.Configuration
{
	public partial class ConfigFile
	{
		private static readonly ManualLogSource log = Logger.CreateLogSource("BepInEx");
		private readonly Dictionary<(string Section, string Key), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
		private readonly Dictionary<(string Section, string Key), string> orphans = new Dictionary<(string, string), string>();
		private readonly BepInPlugin owner;
		public string ConfigFilePath { get; }
		public bool SaveOnConfigSet { get; set; } = true;

		public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
		{
			ConfigFilePath = Path.GetFullPath(configPath);
			owner = ownerMetadata;
			if (File.Exists(ConfigFilePath)) Reload();
			else if (saveOnInit) Save();
		}

		public void Reload()
		{
			string section = "";
			foreach (var raw in File.ReadAllLines(ConfigFilePath))
			{
				var line = raw.Trim();
				if (line.StartsWith("#")) continue;
				if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
				int split = line.IndexOf('=');
				if (split < 0) continue;
				var key = (section, line.Substring(0, split).Trim());
				var value = line.Substring(split + 1).Trim();
				if (entries.TryGetValue(key, out var entry)) entry.SetSerializedValue(value);
				else orphans[key] = value;
			}
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
		{
			if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
			var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
			entries[(section, key)] = entry;
			if (orphans.TryGetValue((section, key), out var text))
			{
				entry.SetSerializedValue(text);
				orphans.Remove((section, key));
			}
			if (SaveOnConfigSet) Save();
			return entry;
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

		public void Save()
		{
			var text = new StringBuilder();
			if (owner != null) text.Append("## Settings file was created by plugin " + owner.Name + " v" + owner.Version + "\n## Plugin GUID: " + owner.GUID + "\n\n");
			var lines = entries.Select(e => (e.Key.Section, e.Key.Key, Text: e.Value.Describe() + e.Key.Key + " = " + e.Value.GetSerializedValue() + "\n\n"))
				.Concat(orphans.Select(o => (o.Key.Section, o.Key.Key, Text: o.Key.Key + " = " + o.Value + "\n\n")));
			foreach (var section in lines.GroupBy(l => l.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
			{
				text.Append("[" + section.Key + "]\n\n");
				foreach (var line in section) text.Append(line.Text);
			}
			Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
			File.WriteAllText(ConfigFilePath, text.ToString());
		}

		internal static void Warn(string message) => log.LogWarning(message);
	}

	public abstract class ConfigEntryBase
	{
		public ConfigFile ConfigFile { get; }
		public string Section { get; }
		public string Key { get; }
		public ConfigDescription Description { get; }

		protected ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
		{
			ConfigFile = configFile;
			Section = section;
			Key = key;
			Description = description ?? new ConfigDescription("");
		}

		public abstract string GetSerializedValue();
		public abstract void SetSerializedValue(string value);
		internal abstract string Describe();

		protected static string ToText(object value, Type type)
		{
			if (type == typeof(string)) return ((string)value).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");
			if (type == typeof(bool)) return value.ToString().ToLowerInvariant();
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		protected static object FromText(string text, Type type)
		{
			if (type == typeof(string))
			{
				var result = new StringBuilder();
				for (int i = 0; i < text.Length; i++)
				{
					if (text[i] != '\\' || i + 1 == text.Length) { result.Append(text[i]); continue; }
					char next = text[++i];
					result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next);
				}
				return result.ToString();
			}
			if (type.IsEnum) return Enum.Parse(type, text, true);
			return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
		}
	}

	public sealed partial class ConfigEntry<T> : ConfigEntryBase
	{
		private T value;
		public T DefaultValue { get; }

		internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description) : base(configFile, section, key, description)
		{
			DefaultValue = defaultValue;
			value = Clamp(defaultValue);
		}

		public T Value
		{
			get => value;
			set
			{
				var clamped = Clamp(value);
				if (Equals(this.value, clamped)) return;
				this.value = clamped;
				if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
			}
		}

		private T Clamp(T candidate) => Description.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate);

		public override string GetSerializedValue() => ToText(value, typeof(T));

		public override void SetSerializedValue(string text)
		{
			try
			{
				value = Clamp((T)FromText(text, typeof(T)));
			}
			catch (Exception e)
			{
				ConfigFile.Warn("Config value of setting \"" + Section + "." + Key + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + text);
			}
		}

		internal override string Describe()
		{
			var text = string.IsNullOrEmpty(Description.Description) ? "" : "## " + Description.Description.Replace("\n", "\n## ") + "\n";
			text += "# Setting type: " + typeof(T).Name + "\n# Default value: " + ToText(DefaultValue, typeof(T)) + "\n";
			if (Description.AcceptableValues != null) text += Description.AcceptableValues.ToDescriptionString() + "\n";
			return text;
		}
	}

	public partial class ConfigDescription
	{
		public string Description { get; }
		public AcceptableValueBase AcceptableValues { get; }

		/// <summary>
		/// The tags are dropped in this stub, whereas BepInEx keeps them in ConfigDescription.Tags.
		/// </summary>
		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
		{
			Description = description;
			AcceptableValues = acceptableValues;
		}
	}

	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
		public abstract string ToDescriptionString();
	}

	public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		public T MinValue { get; }
		public T MaxValue { get; }

		public AcceptableValueRange(T minValue, T maxValue)
		{
			if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
			MinValue = minValue;
			MaxValue = maxValue;
		}

		public override object Clamp(object value)
		{
			if (MinValue.CompareTo(value) > 0) return MinValue;
			if (MaxValue.CompareTo(value) < 0) return MaxValue;
			return value;
		}

		public override string ToDescriptionString() => "# Acceptable value range: From " + Convert.ToString(MinValue, CultureInfo.InvariantCulture) + " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
	}
}
namespace BepInEx.Logging
{
	public partial class ManualLogSource
	{
		public string SourceName { get; }
		public ManualLogSource(string sourceName) { SourceName = sourceName; }
		public void LogInfo(object data) => Write("Info", data);
		public void LogWarning(object data) => Write("Warning", data);
		public void LogError(object data) => Write("Error", data);
		/// <summary>
		/// This stub prints straight to the console, whereas BepInEx sends log events to its
		/// registered listeners, such as the console and the log file.
		/// </summary>
		private void Write(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
	}

	public static partial class Logger
	{
		public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
	}
}
namespace BepInEx.Bootstrap
{
	public static partial class Chainloader
	{
		public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
	}
}
