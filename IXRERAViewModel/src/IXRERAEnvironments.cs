/*
 * Builds the per-user folder paths the application writes to and creates each folder on access, so
 * every getter returns a directory that exists at that moment. Logs and Exports sit under the
 * UserDocumentsPluralEyesFolder path, which is itself created when either is read.
 * GenerateExportFolder adds a time-stamped subfolder per project export.
 */
using System;
using System.IO;

namespace IXRERAViewModel
{
    public class IXRERAEnvironments
    {
        public static string LocalAppDataFolder
        {
            get
            {
                // Each read checks the disk again and recreates the folder if it was deleted, so
                // these getters have side effects and are not simple lookups.
                string path = string.Format("{0}{1}PluralEyes 3",
                    Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    Path.DirectorySeparatorChar);

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                return path;
            }
        }
        public static string UserDocumentsPluralEyesFolder
        {
            get
            {
                // SpecialFolder.Personal is the user's Documents folder on Windows.
                string path = string.Format("{0}{1}PluralEyes",
                    Environment.GetFolderPath(System.Environment.SpecialFolder.Personal),
                    Path.DirectorySeparatorChar);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return path;
            }
        }
        public static string ExportLogFolder
        {
            get
            {
                string path = string.Format("{0}{1}Logs",
                    UserDocumentsPluralEyesFolder,
                    Path.DirectorySeparatorChar);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return path;
            }
        }

        public static string ExportRootFolder
        {
            get
            {
                string path = string.Format("{0}{1}Exports",
                    UserDocumentsPluralEyesFolder,
                    Path.DirectorySeparatorChar);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return path;
            }
        }

        public static string GenerateExportFolder(string rootFolder, ProjectItemModel project)
        {
            DateTime now = DateTime.Now;
            // Parts are not zero-padded, so a time of 9:05:07 gives 9.5.7; two exports of one
            // project within the same second map to the same folder, which is then reused.
            string dateString = String.Concat(now.Year, "-", now.Month, "-", now.Day);

            String timeString = String.Concat(now.Hour, ".", now.Minute, ".", now.Second);

            // project must not be null. Its Name is used verbatim, so characters that are invalid
            // in a path make CreateDirectory throw.
            string path = string.Format("{0}{1}{2} exported {3} at {4}",
                rootFolder,
                Path.DirectorySeparatorChar,
                project.Name,
                dateString,
                timeString);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }
    }
}
