using System;
using System.Diagnostics;

namespace Utils
{
    public static class Web
    {
        /// <summary>
        /// Opens web_root/page in the default browser.
        /// </summary>
        public static void ShowWebPage(string webRoot, string page)
        {
            string pageUrl = webRoot + "/" + page;

            try
            {
                Process.Start(pageUrl);
            }
            catch (Exception)
            {
                Trace.WriteLine("Unable to open: " + pageUrl);
            }
        }
    }
}
