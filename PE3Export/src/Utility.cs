/*
 * Reads an embedded text resource of this assembly into a string.
 */
using System.IO;
using System.Reflection;

namespace PE3Export
{
    class Utility
    {
        public static string ReadResourceTextFile(string filename)
        {
            string result = string.Empty;
            // Needs the full manifest resource name; an unknown name gives a null stream, which
            // StreamReader rejects with ArgumentNullException.
            using (Stream stream = Assembly.GetExecutingAssembly().
                       GetManifestResourceStream(filename))
            {
                using (StreamReader sr = new StreamReader(stream))
                {
                    result = sr.ReadToEnd();
                }
            }
            return result;
        }
    }
}
