using System;

namespace Cydemex.TalroZa.Server.Diagnostics
{
    /// <summary>
    /// The handler is sent into the domain it watches, so this assembly must be loadable there.
    /// </summary>
    public static class AppDomainExceptionLogger
    {
        public static void SetupErrorHandlers(AppDomain domain)
        {
            domain.UnhandledException += OnUnhandledException;
        }

        public static void ReleaseErrorHandlers(AppDomain domain)
        {
            domain.UnhandledException -= OnUnhandledException;
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            CydemexEventLog.EventLogWriteError("Ohanterat fel: " + e.ExceptionObject);
        }
    }
}
