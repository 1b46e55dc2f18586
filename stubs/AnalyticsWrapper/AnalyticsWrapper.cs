// Stand-in for the maker's usage-analytics service wrapper (PrileFen.DotNetWrappers.AnalyticsWrapper),
// which can't be had: it starts, records and stops nothing, and reports success.
namespace PrileFen.DotNetWrappers
{
    public static class AnalyticsWrapper
    {
        public static int Analytics_Initialize(byte[] productName, byte[] uuid, byte[] unused, int appId,
            int majorVersion, int minorVersion, int platform, bool qaMode, bool preferencesChanged)
        {
            return 0;
        }

        public static void Analytics_ShutDown()
        {
        }

        public static void Analytics_Event_Export(byte[] targetApps, double exportDuration, byte[] featureUsage)
        {
        }

        public static void Analytics_Event_Sync(bool isNewProject, byte[] importType, byte[] featureUsage,
            int videoBins, int videoClips, byte[] videoExtensions, int audioBins, int audioClips, byte[] audioExtensions,
            int clipGroups, int audioClipsDriftCorrected, double projectMinutes, double mediaMinutes, double percentSynced,
            double mediaPrepDuration, double syncDuration, byte[] licenseInfo, byte[] culture)
        {
        }
    }
}
