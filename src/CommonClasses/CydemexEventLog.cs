using System;

namespace Cydemex.TalroZa.Server.Diagnostics
{
    /// <summary>
    /// The service's log, written to the console.
    /// </summary>
    public static class CydemexEventLog
    {
        public static void EventLogWriteError(string message)
        {
            Console.Error.WriteLine("FEL: " + message);
        }

        public static void EventLogWriteInformation(string message)
        {
            Console.WriteLine(message);
        }
    }
}
