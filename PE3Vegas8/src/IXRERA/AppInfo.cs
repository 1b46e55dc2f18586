/*
 * Exposes the product name and version numbers, and joins major, minor, sub-minor and the build
 * text into one version string.
 */
using System;

namespace IXRERA
{
    public class AppInfo
    {
        public const string ProductName = "PluralEyes 3";
        public const int Major = 3;
        public const int Minor = 2;


       static int _subminor = 3;
       public static string Version()
       {
            // With the values shown, this yields "3.2.3 (12098)".
            return String.Format("{0}.{1}.{2} ("+_buildString+")", Major, Minor, _subminor);
       }

       static int _build = 12098;
       static string _buildString = "12098";
       public static int Build
       {
           get { return _build; }
       }
    }
}
