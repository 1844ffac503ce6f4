/*
 * Stand-ins for Microsoft.AppCenter (AppCenter, Crashes, Analytics), which record what was
 * started in appcenter.log in the phone's data folder, and for the Serilog LogDNA sink, which
 * writes each event at its level and above to logs/logdna.log in the phone's data folder,
 * buffered until the logger is closed and flushed.
 */
using System;
using System.IO;
using System.Linq;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services)
        {
            Directory.CreateDirectory(Android.OS.Phone.DataFolder);
            File.AppendAllText(Path.Combine(Android.OS.Phone.DataFolder, "appcenter.log"),
                $"{DateTime.Now:O} started {string.Join(", ", services.Select(service => service.Name))} for {appSecret}{Environment.NewLine}");
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class Crashes
    {
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
    }
}

namespace Serilog
{
    public static class LogDNALoggerConfigurationExtensions
    {
        /// <summary>
        /// Buffers the events, as the service's sink batches them, and writes what is left when
        /// the logger is closed and flushed.
        /// </summary>
        class LogDNASink : ILogEventSink, IDisposable
        {
            readonly string appName;
            readonly StreamWriter writer;

            public LogDNASink(string appName)
            {
                this.appName = appName;
                var folder = Path.Combine(Android.OS.Phone.DataFolder, "logs");
                Directory.CreateDirectory(folder);
                writer = new StreamWriter(Path.Combine(folder, "logdna.log"), true);
            }

            public void Emit(LogEvent logEvent)
            {
                var properties = string.Join(" ", logEvent.Properties.Select(property => $"{property.Key}={property.Value}"));
                lock (writer)
                {
                    writer.WriteLine($"{logEvent.Timestamp:O} [{logEvent.Level}] {appName}: {logEvent.RenderMessage()} {logEvent.Exception} {properties}");
                }
            }

            public void Dispose()
            {
                lock (writer)
                {
                    writer.Dispose();
                }
            }
        }

        public static LoggerConfiguration LogDNA(this LoggerSinkConfiguration sinkConfiguration, string ingestionKey, string appName, string tags, LogEventLevel restrictedToMinimumLevel)
        {
            return sinkConfiguration.Sink(new LogDNASink(appName), restrictedToMinimumLevel);
        }
    }
}
