// Stand-in for the maker's Get.Component.PluginConfigManager: a JSON settings file with typed parameters, watched for changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Get.Component.PluginConfigManager.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Get.Component.PluginConfigManager
{
    public enum LogLevel
    {
        Debug,
        Error
    }

    public interface IBaseParameter
    {
        string Name { get; }
        JToken ToJson();
        IBaseParameter WithValue(JToken token);
    }

    public class ConfigParameter<T> : IBaseParameter
    {
        public ConfigParameter(string name, T defaultValue)
        {
            Name = name;
            Value = defaultValue;
        }

        public string Name { get; }

        public T Value { get; }

        // A chooser option is kept in the file as its text, e.g. "True".
        public JToken ToJson() => new JValue(Value is ConfigOption option ? option.ToString() : (object)Value);

        public IBaseParameter WithValue(JToken token) => new ConfigParameter<T>(Name,
            typeof(T) == typeof(ConfigOption) ? (T)(object)new ConfigOption(token.ToString(), null) : token.ToObject<T>());
    }

    public class ConfigOption
    {
        private readonly string _text;

        public ConfigOption(string text, string id)
        {
            _text = text;
        }

        public override string ToString() => _text;
    }

    public class ConfigManager
    {
        private static readonly Dictionary<string, ConfigManager> Managers = new Dictionary<string, ConfigManager>();
        private readonly string _path;
        private readonly string _name;
        private readonly List<IBaseParameter> _defaults;
        private readonly object _sync = new object();
        private FileSystemWatcher _watcher;
        private Dictionary<string, IBaseParameter> _current;

        public event EventHandler<(LogLevel, string, Exception)> LogMessage;
        public event EventHandler<ConfigurationSavedEventArgs> ConfigurationChanged;

        public ConfigManager(string path, string name, List<IBaseParameter> parameters)
        {
            _path = Path.GetFullPath(path);
            _name = name;
            _defaults = parameters;

            if (!File.Exists(_path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path, new JObject(_defaults.Select(p => new JProperty(p.Name, p.ToJson()))).ToString(Formatting.Indented));
            }

            _current = Read(JObject.Parse(File.ReadAllText(_path)));

            // One manager watches a file: a newer manager for the same file (the plug-in started again) replaces the older one.
            lock (Managers)
            {
                if (Managers.TryGetValue(_path, out var older))
                    older._watcher?.Dispose();
                Managers[_path] = this;
            }

            _watcher = new FileSystemWatcher(Path.GetDirectoryName(_path), Path.GetFileName(_path))
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName | NotifyFilters.CreationTime
            };
            _watcher.Changed += (s, e) => OnFileChanged();
            _watcher.Created += (s, e) => OnFileChanged();
            _watcher.Renamed += (s, e) => OnFileChanged();
            _watcher.EnableRaisingEvents = true;
        }

        public ConfigParameter<T> GetParameter<T>(string name) =>
            _current.TryGetValue(name, out var parameter) ? parameter as ConfigParameter<T> : null;

        private Dictionary<string, IBaseParameter> Read(JObject file)
        {
            var result = new Dictionary<string, IBaseParameter>();
            foreach (var parameter in _defaults)
            {
                var token = file[parameter.Name];
                try
                {
                    result[parameter.Name] = token == null ? parameter : parameter.WithValue(token);
                }
                catch (Exception ex)
                {
                    LogMessage?.Invoke(this, (LogLevel.Error, $"[{_name}] Parameter '{parameter.Name}' has a bad value '{token}'; the default is used.", ex));
                    result[parameter.Name] = parameter;
                }
            }

            return result;
        }

        private void OnFileChanged()
        {
            lock (_sync)
            {
                // A manager replaced by a newer one for the same file no longer reacts.
                lock (Managers)
                    if (Managers[_path] != this)
                        return;

                JObject file = null;
                // An editor may leave the file half-written for a moment, so the read is retried briefly.
                for (var attempt = 0; file == null; attempt++)
                {
                    try
                    {
                        Thread.Sleep(100);
                        file = JObject.Parse(File.ReadAllText(_path));
                    }
                    catch (Exception ex) when (ex is IOException || ex is JsonException)
                    {
                        if (attempt < 20)
                            continue;
                        LogMessage?.Invoke(this, (LogLevel.Error, $"[{_name}] Could not read '{_path}'.", ex));
                        return;
                    }
                }

                var read = Read(file);
                var modified = read.Values
                    .Where(p => !JToken.DeepEquals(p.ToJson(), _current[p.Name].ToJson()))
                    .Select(p => new ModifiedParameter(p.Name, _current[p.Name].ToJson().ToString(), p.ToJson().ToString()))
                    .ToList();
                if (!modified.Any())
                    return;

                _current = read;
                LogMessage?.Invoke(this, (LogLevel.Debug, $"Configuration '{_path}' reloaded, {modified.Count} parameter(s) changed.", null));
                ConfigurationChanged?.Invoke(this, new ConfigurationSavedEventArgs(modified));
            }
        }
    }
}

namespace Get.Component.PluginConfigManager.Events
{
    public class ModifiedParameter
    {
        private readonly string _change;

        public ModifiedParameter(string name, string oldValue, string newValue)
        {
            Name = name;
            _change = $"'{oldValue}' -> '{newValue}'";
        }

        public string Name { get; }

        public override string ToString() => $"{Name}: {_change}";
    }

    public class ConfigurationSavedEventArgs : EventArgs
    {
        public ConfigurationSavedEventArgs(List<ModifiedParameter> modifiedParameters)
        {
            ModifiedParameters = modifiedParameters;
        }

        public List<ModifiedParameter> ModifiedParameters { get; }
    }
}
