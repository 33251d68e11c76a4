/*
 * A lazily created singleton that wraps the configuration-management PersistentManager. It is
 * built once with database connection details and afterwards fetched without them.
 */
using System;

namespace Cydemex.TalroZa.Server.GallaLin
{
    public class PersistentInstanceManager
    {
        /// <summary>
        /// Set to true only by the connecting constructor. UseAdministrationDatabase therefore
        /// reports whether the four-argument Instance overload has created the singleton.
        /// </summary>
        private static bool isInitialized;

        public static bool UseAdministrationDatabase
        {
            get { return isInitialized; }
        }

        Cydemex.TalroZa.Server.Configuration.Management.PersistentManager pm;

        private PersistentInstanceManager()
        {
        }

        private PersistentInstanceManager(string server, string database, string user, string password)
        {
            this.pm = Cydemex.TalroZa.Server.Configuration.Management.PersistentManager.Instance(
                server, database, user, password);
            PersistentInstanceManager.isInitialized = true;
        }

        private static PersistentInstanceManager instance;

        /// <summary>
        /// Throws until Instance(server, database, user, password) has run once.
        /// </summary>
        public static PersistentInstanceManager Instance()
        {
            if (PersistentInstanceManager.instance == null)
            {
                throw new Exception("PersistentInstanceManager har inte instantierats. " +
                    "Använd metoden Instance(string server, string database, string user, string password) för att instantiera!");
            }
            return PersistentInstanceManager.instance;
        }

        /// <summary>
        /// Only the first call uses its arguments. Later calls return the existing instance and
        /// ignore any new connection details.
        /// </summary>
        public static PersistentInstanceManager Instance(string server, string database, string user, string password)
        {
            if (PersistentInstanceManager.instance == null)
            {
                PersistentInstanceManager.instance = new PersistentInstanceManager(server, database, user, password);
            }
            return PersistentInstanceManager.instance;
        }

        public void TryAddInstance(Guid guid, InstanceConnectionInfo info)
        {
            
        }

        public void RemoveInstance(Guid guid)
        {
        }
    }
}
