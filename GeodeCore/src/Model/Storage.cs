using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using GARRINIX.Devices.Configurations;
using Newtonsoft.Json;

namespace Geode.Core.Model
{
    /// <summary>
    /// Named settings kept between runs; values are stored as invariant text, booleans as "true"
    /// or "false".
    /// </summary>
    public interface IStorageManager : ISettingStore
    {
    }

    /// <summary>
    /// Keeps the settings in one JSON file in the application's data folder, written on each save
    /// and read when the manager is made.
    /// </summary>
    public class FileStorageManager : IStorageManager
    {
        public const string FileName = "settings.json";

        private readonly object _gate = new object();
        private readonly string _path;
        private readonly Dictionary<string, string> _values;

        public FileStorageManager(ILocations locations)
        {
            _path = Path.Combine(locations.LocalAppDataFolder, FileName);
            _values = File.Exists(_path)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_path)) ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
        }

        public void Save(string key, object value)
        {
            lock (_gate)
            {
                _values[key] = value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path, JsonConvert.SerializeObject(_values, Formatting.Indented));
            }
        }

        public string Get(string key)
        {
            lock (_gate)
                return _values.TryGetValue(key, out var value) ? value : null;
        }

        public T Get<T>(string key)
        {
            var text = Get(key);
            if (text == null) return default;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return type.IsEnum
                ? (T)Enum.Parse(type, text)
                : (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
