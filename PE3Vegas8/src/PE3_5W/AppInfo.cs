/*
 * Holds fixed version constants and formats them into a display string.
 */
using System;

namespace PE3_5W {
    public class AppInfo {
        public const string ProductName = "PluralEyes 3.5";
        public const int Major = 3;
        public const int Minor = 5;
        public static String Version() {
            // With the current values this gives "3.5.0 (65)"; the build string becomes part of
            // the format text itself.
            return String.Format("{0}.{1}.{2} ("+ _buildString +")", AppInfo.Major, AppInfo.Minor, _subminor);
        }
        public static int Build
        {
            get { return _build; }
        }
        private static int _subminor = 0;
        private static int _build = 65;
        private static String _buildString = "65";
    }
}
