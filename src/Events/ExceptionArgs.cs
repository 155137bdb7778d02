/*
 * Event data carrying an exception and whether it should stop the application. The string
 * constructor wraps the message in a new Exception, and both constructors default to critical.
 */
using System;

namespace Updater.Events
{
    public class ExceptionArgs : EventArgs
    {
        public Exception Ex { get; set; }

        public Boolean Critical { get; set; }

        public ExceptionArgs() { }

        public ExceptionArgs(string ex, bool critical = true) : this(new Exception(ex), critical) { }

        public ExceptionArgs(Exception ex, bool critical = true)
        {
            Ex = ex;
            Critical = critical;
        }
    }
}
