using System;
using System.Collections.Generic;

namespace PrileFen
{
    // Help codes of the problems met so far, the latest on top, for the help window.
    public class HelpCodeStack
    {
        private static readonly HelpCodeStack s_instance = new HelpCodeStack();
        private readonly Stack<string> m_codes = new Stack<string>();

        public static HelpCodeStack Instance
        {
            get { return s_instance; }
        }

        public bool HasHelpCodes()
        {
            return m_codes.Count > 0;
        }

        public string HelpMessage
        {
            get { return HasHelpCodes() ? m_codes.Peek() : string.Empty; }
        }

        public Uri GetHelpUrl()
        {
            return new Uri("http://www.vendor.example/docs/pluraleyes");
        }
    }
}
