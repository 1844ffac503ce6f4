/*
 * Sets up the app-wide Serilog logger and wraps its level methods so callers can pass any object
 * with an optional exception. The logger accepts every level, but the LogDNA sink only receives
 * Information and above, and every event carries host and app details.
 */
using System;
using Serilog;
using Serilog.Events;
using WelbeBex.Xplat;

namespace MIDEREX.LINX.FridgeModule
{
    public static class Log
    {
        public static void Configure()
        {
            var loggerConfiguration = new LoggerConfiguration().MinimumLevel.Verbose();

            loggerConfiguration.WriteTo.LogDNA("<LOGDNA_INGESTION_KEY>", "MIDEREX Fridge Apps", "App", LogEventLevel.Information);

            loggerConfiguration.Enrich.WithHostInfo();
            loggerConfiguration.Enrich.WithAppInfo();

            // Replaces the global Serilog logger, which App.OnTerminate later flushes through
            // Serilog.Log.CloseAndFlush.
            Serilog.Log.Logger = loggerConfiguration.CreateLogger();
        }

        public static void Verbose(object message, Exception exception = null)
        {
            // The text becomes the message template, so Serilog reads any braces in it as property
            // placeholders.
            Serilog.Log.Verbose(exception, message?.ToString());
        }

        public static void Debug(object message, Exception exception = null)
        {
            Serilog.Log.Debug(exception, message?.ToString());
        }

        public static void Info(object message, Exception exception = null)
        {
            Serilog.Log.Information(exception, message?.ToString());
        }

        public static void Warning(object message, Exception exception = null)
        {
            Serilog.Log.Warning(exception, message?.ToString());
        }

        public static void Error(object message, Exception exception = null)
        {
            Serilog.Log.Error(exception, message?.ToString());
        }
    }
}
