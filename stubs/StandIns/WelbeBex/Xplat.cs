/*
 * Stand-in for the WelbeBex.Xplat toolkit's core (WelbeBex.Xplat, WelbeBex.Xplat.Droid): the
 * bootstrapper with its settings store, kept in a file in the phone's data folder, the app's
 * name and version read from the app's assembly, host info, the Serilog enrichers that add them
 * to log events, and Async.DoAfter on the main looper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Android.OS;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace WelbeBex.Xplat
{
    public interface IHostInfo
    {
        string Platform { get; }
        string Model { get; }
    }

    public interface ISettingsStore
    {
        int? GetInt(string key);
        void SetInt(string key, int value, bool secure);
        double? GetDouble(string key);
        void SetDouble(string key, double value, bool secure);
        bool? GetBool(string key);
        void SetBool(string key, bool value, bool secure);
        string GetString(string key, string defaultValue = null);
        void SetString(string key, string value, bool secure);
    }

    public class AppInfo
    {
        public string Name { get; set; }
        public Version Version { get; set; }
    }

    public static class Bootstrapper
    {
        public class Configuration
        {
            public IHostInfo HostInfo { get; set; }
            public string BundledFontsBasePath { get; set; }
            public string BundledImagesBasePath { get; set; }
        }

        public static Configuration CurrentConfiguration { get; private set; }

        public static AppInfo AppInfo { get; private set; }

        public static ISettingsStore SettingsStore { get; } = new FileSettingsStore();

        public static void Init(Configuration configuration)
        {
            CurrentConfiguration = configuration;
            var appAssembly = Android.App.Application.Context.GetType().Assembly.GetName();
            AppInfo = new AppInfo { Name = appAssembly.Name, Version = appAssembly.Version };
        }
    }

    /// <summary>
    /// Keeps the settings in a JSON file in the phone's data folder, replaced whole on every change.
    /// </summary>
    class FileSettingsStore : ISettingsStore
    {
        readonly object sync = new object();
        string path;
        Dictionary<string, string> values;

        string Get(string key)
        {
            lock (sync)
            {
                return Load().TryGetValue(key, out var value) ? value : null;
            }
        }

        void Set(string key, string value)
        {
            lock (sync)
            {
                var all = Load();
                if (value == null)
                {
                    all.Remove(key);
                }
                else
                {
                    all[key] = value;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path + ".new", JsonSerializer.Serialize(all));
                File.Move(path + ".new", path, true);
            }
        }

        /// <summary>
        /// Reads the file again only when the phone's data folder has changed.
        /// </summary>
        Dictionary<string, string> Load()
        {
            var current = Path.Combine(Phone.DataFolder, "shared_prefs", "settings.json");
            if (current != path)
            {
                path = current;
                values = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
            }

            return values;
        }

        public int? GetInt(string key) => int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : (int?)null;

        public void SetInt(string key, int value, bool secure) => Set(key, value.ToString(CultureInfo.InvariantCulture));

        public double? GetDouble(string key) => double.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : (double?)null;

        public void SetDouble(string key, double value, bool secure) => Set(key, value.ToString("R", CultureInfo.InvariantCulture));

        public bool? GetBool(string key) => bool.TryParse(Get(key), out var value) ? value : (bool?)null;

        public void SetBool(string key, bool value, bool secure) => Set(key, value.ToString());

        public string GetString(string key, string defaultValue = null) => Get(key) ?? defaultValue;

        public void SetString(string key, string value, bool secure) => Set(key, value);
    }

    public static class Async
    {
        public static void DoAfter(double seconds, Action action)
        {
            Looper.MainLooper.PostDelayed(action, (long)(seconds * 1000));
        }

        public static void DoAfter(TimeSpan delay, Action action)
        {
            DoAfter(delay.TotalSeconds, action);
        }
    }

    public static class LoggerEnrichmentExtensions
    {
        class InfoEnricher : ILogEventEnricher
        {
            readonly Func<IEnumerable<KeyValuePair<string, object>>> properties;

            public InfoEnricher(Func<IEnumerable<KeyValuePair<string, object>>> properties)
            {
                this.properties = properties;
            }

            public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
            {
                foreach (var property in properties())
                {
                    logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(property.Key, property.Value));
                }
            }
        }

        /// <summary>
        /// The host is read when each event is written, so it can be configured after logging.
        /// </summary>
        public static LoggerConfiguration WithHostInfo(this LoggerEnrichmentConfiguration enrich)
        {
            return enrich.With(new InfoEnricher(() => new Dictionary<string, object>
            {
                ["Platform"] = Bootstrapper.CurrentConfiguration?.HostInfo?.Platform,
                ["Model"] = Bootstrapper.CurrentConfiguration?.HostInfo?.Model,
            }));
        }

        public static LoggerConfiguration WithAppInfo(this LoggerEnrichmentConfiguration enrich)
        {
            return enrich.With(new InfoEnricher(() => new Dictionary<string, object>
            {
                ["AppName"] = Bootstrapper.AppInfo?.Name,
                ["AppVersion"] = Bootstrapper.AppInfo?.Version?.ToString(),
            }));
        }
    }
}

namespace WelbeBex.Xplat.Droid
{
    public class AndroidHostInfo : IHostInfo
    {
        public string Platform => "Android";

        public string Model => "Phone stand-in";
    }
}
