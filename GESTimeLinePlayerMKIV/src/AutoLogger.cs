using System;

namespace GESTimeLinePlayerMKIV
{
    public class AutoLogger : IDisposable
    {
        //here to encapsulate using statements of logging. just use string builder in logging or other string that can accept regular string input
        private LogDelegate m_logFcn;
        private string endLogging;
        private bool disposed;

        public AutoLogger(string begin, string end, LogDelegate logFcn)
        {
            logFcn(begin);
            m_logFcn = logFcn;
            endLogging = end;
            disposed = false;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    m_logFcn(endLogging);
                    m_logFcn = null;
                    endLogging = null;
                    disposed = true;
                }
                m_logFcn = null;
                endLogging = null;
                disposed = true;
            }

        }

        ~AutoLogger()
        {
            Dispose(false);
        }  
    }
}
