using System;

namespace PrileFen
{
    // Help codes of the problems met so far, for the help window; nothing in the program records any.
    public class HelpCodeStack
    {
        private static readonly HelpCodeStack s_instance = new HelpCodeStack();

        public static HelpCodeStack Instance
        {
            get { return s_instance; }
        }

        public bool HasHelpCodes()
        {
            return false;
        }

        public string HelpMessage
        {
            get { return string.Empty; }
        }

        public Uri GetHelpUrl()
        {
            return new Uri("http://www.vendor.example/docs/pluraleyes");
        }
    }
}
