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
            Process.Start(webRoot + "/" + page);
        }
    }
}
