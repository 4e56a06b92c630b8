// Stand-in for Microsoft.AppCenter (crash and analytics service): starts nothing and sends nothing.
using System;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services)
        {
        }

        public static void SetUserId(string userId)
        {
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    /// <summary>
    /// Named only as a service type for AppCenter.Start.
    /// </summary>
    public static class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception)
        {
        }

        /// <summary>
        /// Throws, as a test crash does; nothing is sent.
        /// </summary>
        public static void GenerateTestCrash()
        {
            throw new InvalidOperationException("AppCenter test crash");
        }
    }
}
