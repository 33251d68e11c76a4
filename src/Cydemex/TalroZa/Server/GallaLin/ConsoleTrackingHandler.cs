using System;
using Cydemex.TalroZa.HostingContract;
using Cydemex.TalroZa.Server.CommonClasses;

namespace Cydemex.TalroZa.Server.GallaLin
{
    /// <summary>
    /// The service's tracking handler; handed into every instance domain, it writes what they
    /// report to the console.
    /// </summary>
    public class ConsoleTrackingHandler : ReleasableMarshalByRefObject, ICydemexServerTrackingHandler
    {
        public void Report(string message)
        {
            Console.WriteLine(message);
        }
    }
}
