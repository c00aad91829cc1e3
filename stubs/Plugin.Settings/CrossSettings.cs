// Stand-in for Plugin.Settings (Xam.Plugins.Settings), which no registry serves: only the members
// that Core and the Android head call. The values are kept in a file in the user's Personal folder,
// so they last from one start to the next, as Android's preferences do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        string GetValueOrDefault(string key, string defaultValue);
        bool GetValueOrDefault(string key, bool defaultValue);
        bool AddOrUpdateValue(string key, string value);
        bool AddOrUpdateValue(string key, bool value);
    }
}

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        public static ISettings Current { get; } = new FileSettings("settings.txt");
    }

    /// <summary>Keeps string values, one "key=value" line each, in a file of the Personal folder.</summary>
    public class FileSettings : ISettings
    {
        private readonly string _path;

        public FileSettings(string fileName)
        {
            _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), fileName);
        }

        public Dictionary<string, string> Read()
        {
            if (!File.Exists(_path))
                return new Dictionary<string, string>();
            return File.ReadAllLines(_path).Select(l => l.Split(new[] { '=' }, 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1]));
        }

        public void Write(Dictionary<string, string> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, values.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        }

        public string GetValueOrDefault(string key, string defaultValue) =>
            Read().TryGetValue(key, out var value) ? value : defaultValue;

        public bool GetValueOrDefault(string key, bool defaultValue) =>
            Read().TryGetValue(key, out var value) ? bool.Parse(value) : defaultValue;

        public bool AddOrUpdateValue(string key, string value)
        {
            var values = Read();
            values[key] = value ?? string.Empty;
            Write(values);
            return true;
        }

        public bool AddOrUpdateValue(string key, bool value) => AddOrUpdateValue(key, value.ToString());
    }
}
