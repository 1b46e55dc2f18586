/*
 * Packs a list of files into one zip archive at maximum compression.
 */
using System.IO;
using PrileFen;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace PrileFen
{
    public class CompressionUtil
    {
        // Zip up the specified files
        public static bool ZipFiles(string[] filesToZip, string zipFilePath)
        {
            // File.Create overwrites any existing file at zipFilePath.
            using (ZipOutputStream sourceFile = new ZipOutputStream(File.Create(zipFilePath)))
            {
                sourceFile.SetLevel(9);

                foreach (string aFile in filesToZip)
                {
                    // Paths ending in a slash and paths that don't exist are skipped without
                    // notice.
                    if (!aFile.EndsWith("/") && File.Exists(aFile))
                    {
                        // Only the file name is stored, so folders are dropped and two inputs with
                        // the same name give two entries with the same name.
                        ZipEntry entry = new ZipEntry(Path.GetFileName(aFile));
                        sourceFile.PutNextEntry(entry);

                        var buffer = new byte[4096];
                        using (var _FileStream = File.OpenRead(aFile))
                            StreamUtils.Copy(_FileStream, sourceFile, buffer);
                    }
                }

                sourceFile.Finish();
                sourceFile.Close();
            }
            // Returns true whenever it finishes; failures surface as exceptions.
            return true;
        }
    }
}
