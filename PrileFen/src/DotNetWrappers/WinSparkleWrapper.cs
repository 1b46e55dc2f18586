/*
 * P/Invoke bindings to the WinSparkle native update library, all with the cdecl calling
 * convention; the configuration setters are meant to be called before win_sparkle_init, and
 * win_sparkle_cleanup at shutdown.
 */
using System;
using System.Runtime.InteropServices;

namespace PrileFen.DotNetWrappers
{
    public delegate void RequestShutdownDelegate();

    public class WinSparkleWrapper
    {
        [DllImport("WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_init();

        [DllImport("WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_cleanup();

        /// <summary>
        /// Marshalled as ANSI, unlike the app detail and build strings below, which are passed as
        /// UTF-16.
        /// </summary>
        [DllImport("WinSparkle.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_set_appcast_url(String url);

        [DllImport("WinSparkle.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_set_app_details(String company_name, String app_name, String app_version);

        [DllImport("WinSparkle.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_set_app_build_version(String build);

        [DllImport("WinSparkle.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_set_registry_path(String path);

        [DllImport("WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_check_update_with_ui(); // Check for updates and open update window if there is some

        [DllImport("WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_check_update_without_ui(); // Check for updates but do not show UI unless there is update available

        /// <summary>
        /// A non-zero state turns scheduled update checks on and zero turns them off.
        /// </summary>
        [DllImport("WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_set_automatic_check_for_updates(int state);

        /// <summary>
        /// The native side keeps a pointer to this delegate, so the caller must hold a reference to
        /// the delegate object for as long as WinSparkle may call it, or the garbage collector can
        /// reclaim it.
        /// </summary>
        [DllImport("WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void win_sparkle_set_shutdown_request_callback(RequestShutdownDelegate requestShutdownCallback);
    }
}
