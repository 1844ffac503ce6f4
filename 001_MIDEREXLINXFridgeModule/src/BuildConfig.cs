/*
 * Holds the app's name and id as constants, along with switches and keys for App Center crash
 * reporting, analytics and updates and for LogDNA remote logging. Update checks are switched off,
 * while crash reporting, analytics and logging are on.
 */
namespace MIDEREX.LINX.FridgeModule
{
    public static class BuildConfig
    {
        public const string AppName = "Fridge Connect";

        public const string AppID = "au.com.miderex.fridgeconnect.android";

        //AppCenter
        public const string AppCenterSecret = "YOUR_APPCENTER_SECRET";
        public const string AppDisplayName = "Fridge Connect";
        public const bool LogDNALoggingEnabled = true;
        public const string LogDNALoggingIngestionKey = "YOUR_LOGDNA_INGESTION_KEY";
        public const bool AppCenterCrashLoggingEnabled = true;
        public const bool AppCenterUpdatesEnabled = false;
        public const bool AppCenterAnalyticsEnabled = true;
    }
}
