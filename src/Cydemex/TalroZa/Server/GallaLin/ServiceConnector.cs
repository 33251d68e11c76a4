/*
 * A remotable entry point that hands callers the service manager, its CRUD operations manager and
 * the configuration manager, each obtained through its static accessor on every call.
 */
using Cydemex.TalroZa.Server.Configuration.CydemexServerSettings;
using Cydemex.TalroZa.Server.CommonClasses;

namespace Cydemex.TalroZa.Server.GallaLin
{
    public class ServiceConnector : ReleasableMarshalByRefObject
    {
        public IServiceManager GetServiceManager()
        {
            return ServiceManager.GetServiceManager();
        }

        public IServiceCrudOperations GetServiceCrudOperatorManager()
        {
            return ServiceManager.GetServiceManager().GetCrudOperationManager();
        }

        /// <summary>
        /// Always returns true, so the result carries no information beyond the call having
        /// completed.
        /// </summary>
        public bool IsAlive()
        {
            return true;
        }

        public IConfigurationManager GetConfigurationManager()
        {
            return Cydemex.TalroZa.Server.Configuration.CydemexServerSettings.ConfigurationManager.GetConfigurationManager();
        }
    }
}
