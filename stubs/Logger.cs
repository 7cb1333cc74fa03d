// Stand-in for the logging library's Logger, which no package registry here serves: it writes
// each message through System.Diagnostics.Trace.
using System.Diagnostics;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public static class Logger
    {
        public static void Write(object message)
        {
            Trace.WriteLine(message);
        }
    }
}
