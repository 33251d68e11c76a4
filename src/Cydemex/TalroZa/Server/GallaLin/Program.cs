using System;

namespace Cydemex.TalroZa.Server.GallaLin
{
    public static class Program
    {
        /// <summary>
        /// Runs the service until Enter is pressed or the input ends.
        /// </summary>
        public static void Main()
        {
            ServiceManager.CydemexServerTrackingHandler = new ConsoleTrackingHandler();
            ServiceManager serviceManager = ServiceManager.GetServiceManager();
            serviceManager.InitializeService();
            Console.WriteLine("TalroZaServices körs. Tryck Enter för att stoppa.");
            Console.ReadLine();
            serviceManager.ShutDownService();
        }
    }
}
