// Stand-in for BepInEx: the plugin attribute and base class, a console logger and a small config file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	/// <summary> Names a plugin. </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public string GUID { get; }
		public string Name { get; }

		public BepInPlugin(string GUID, string Name, string Version)
		{
			this.GUID = GUID;
			this.Name = Name;
		}
	}

	/// <summary> The base of every plugin: a logger named after it and its config file under the game folder. </summary>
	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected ManualLogSource Logger { get; }
		public ConfigFile Config { get; }

		protected BaseUnityPlugin()
		{
			BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
			Logger = new ManualLogSource(info.Name);
			Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
		}
	}
}

namespace BepInEx.Logging
{
	/// <summary> Writes one console line a message, with its level and source. </summary>
	public class ManualLogSource(string sourceName)
	{
		public void LogInfo(object data) => Console.WriteLine($"[Info   : {sourceName}] {data}");

		public void LogError(object data) => Console.WriteLine($"[Error  : {sourceName}] {data}");
	}
}

namespace BepInEx.Configuration
{
	/// <summary> A section and key; equal when both are. </summary>
	public sealed record ConfigDefinition(string Section, string Key);

	/// <summary> A bound setting of any type. </summary>
	public abstract class ConfigEntryBase(ConfigDefinition definition, string description)
	{
		public ConfigDefinition Definition { get; } = definition;
		internal string Description { get; } = description;
		internal abstract string Text { get; }
	}

	/// <summary> A bound setting; setting its value saves the file. </summary>
	public sealed class ConfigEntry<T>(ConfigFile file, ConfigDefinition definition, string description, T value) : ConfigEntryBase(definition, description)
	{
		private T value = value;

		public T Value
		{
			get => value;
			set
			{
				this.value = value;
				file.Save();
			}
		}

		internal override string Text => Convert.ToString(value, CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// A config file of [Section] lines, Key = Value lines and # comments. Values of keys that are
	/// not bound stay held and are saved again.
	/// </summary>
	public class ConfigFile
	{
		private readonly string path;
		private readonly List<ConfigEntryBase> entries = new();
		private readonly Dictionary<ConfigDefinition, string> held = new();

		public ConfigFile(string path)
		{
			this.path = path;
			if (!File.Exists(path))
			{
				return;
			}

			string section = "";
			foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
			{
				if (line.StartsWith('[') && line.EndsWith(']'))
				{
					section = line[1..^1];
				}
				else if (line.Length > 0 && !line.StartsWith('#') && line.Contains('='))
				{
					string[] pair = line.Split('=', 2);
					held[new ConfigDefinition(section, pair[0].Trim())] = pair[1].Trim();
				}
			}
		}

		/// <summary> Returns the entry bound to the section and key, else binds the file's value or the default. </summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
		{
			ConfigDefinition definition = new(section, key);
			ConfigEntry<T> entry = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Definition == definition);
			if (entry == null)
			{
				T value = held.Remove(definition, out string text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
				entry = new ConfigEntry<T>(this, definition, description, value);
				entries.Add(entry);
			}
			Save();
			return entry;
		}

		/// <summary> Forgets a bound entry. </summary>
		public bool Remove(ConfigDefinition key) => entries.RemoveAll(e => e.Definition == key) > 0;

		/// <summary> Forgets every bound entry. </summary>
		public void Clear() => entries.Clear();

		/// <summary> Writes the bound entries, each under its description, then the held values. </summary>
		internal void Save()
		{
			StringBuilder text = new();
			var settings = entries.Select(e => (e.Definition, Value: e.Text, e.Description)).Concat(held.Select(h => (Definition: h.Key, h.Value, Description: (string)null)));
			foreach (var section in settings.GroupBy(s => s.Definition.Section))
			{
				text.AppendLine($"[{section.Key}]").AppendLine();
				foreach (var setting in section)
				{
					if (setting.Description != null)
					{
						text.AppendLine($"## {setting.Description}");
					}
					text.AppendLine($"{setting.Definition.Key} = {setting.Value}").AppendLine();
				}
			}
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text.ToString());
		}
	}
}
