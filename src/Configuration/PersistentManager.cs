/*
 * Keeps the administration database details in one process-wide object created on first use.
 */
namespace Cydemex.TalroZa.Server.Configuration.Management
{
    /// <summary>
    /// Holds the connection details of the administration database; one per process, made by the
    /// first call.
    /// </summary>
    public class PersistentManager
    {
        private static PersistentManager instance;

        private readonly string server;
        private readonly string database;
        private readonly string user;
        private readonly string password;

        private PersistentManager(string server, string database, string user, string password)
        {
            this.server = server;
            this.database = database;
            this.user = user;
            this.password = password;
        }

        /// <summary>
        /// Only the first call's arguments are stored. Every later call returns that same object
        /// whatever it passes; a second call naming another server still yields the first server.
        /// </summary>
        public static PersistentManager Instance(string server, string database, string user, string password)
        {
            if (instance == null)
            {
                instance = new PersistentManager(server, database, user, password);
            }
            return instance;
        }
    }
}
