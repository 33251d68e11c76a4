/*
 * Edits the in-memory CydemexServer.config data held by the ConfigurationManager: customers sit in
 * the top list, connections in each customer's list, and users in each connection's list. Every
 * operation goes through the Manager property, so it works on whatever object the last load
 * produced. Create methods only make an object with a fresh guid, which joins the settings when
 * passed to an Add method. Reads by guid return null when nothing matches, while AddConnection,
 * AddUser, Update and Delete throw ManagementException. Nothing reaches the file until Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cydemex.TalroZa.Server.CommonClasses;
using Cydemex.TalroZa.Server.Configuration.CydemexServerSettings.Connections;

namespace Cydemex.TalroZa.Server.Configuration.CydemexServerSettings
{
    /// <summary>
    /// Changes the customers, connections, users and management settings in memory; Save writes
    /// them to CydemexServer.config.
    /// </summary>
    public class CydemexServerConnectionCrudOperator : ReleasableMarshalByRefObject
    {
        private readonly ConfigurationManager configurationManager;

        internal CydemexServerConnectionCrudOperator(ConfigurationManager configurationManager)
        {
            this.configurationManager = configurationManager;
        }

        private CydemexServerConnectionManager Manager
        {
            get { return this.configurationManager.CydemexServerConnectionManager; }
        }

        private List<CustomerSettings> Customers
        {
            get { return this.Manager.Customers; }
        }

        /// <summary>
        /// Each customer's own Connections list, so Replace edits the stored lists in place.
        /// </summary>
        private IEnumerable<List<ConnectionSettings>> ConnectionLists
        {
            get { return this.Customers.Select(c => c.Connections); }
        }

        private IEnumerable<List<UserSettings>> UserLists
        {
            // EnumerateConnectionInfos builds a new array, but each element is a stored
            // ConnectionSettings. The Users lists yielded here are therefore the live ones, and
            // changes made through them persist.
            get { return this.Manager.EnumerateConnectionInfos().Select(c => c.Users); }
        }

        public CustomerSettings CreateCustomer()
        {
            return new CustomerSettings() { Guid = Guid.NewGuid() };
        }

        public void AddCustomer(CustomerSettings settings)
        {
            this.Customers.Add(settings);
        }

        public CustomerSettings ReadCustomer(Guid guid)
        {
            return this.Customers.Find(c => c.Guid == guid);
        }

        public void UpdateCustomer(CustomerSettings settings)
        {
            // Wrapped in a one-element array because Replace takes a sequence of lists.
            Replace(new[] { this.Customers }, c => c.Guid, settings.Guid, settings);
        }

        public void DeleteCustomer(Guid guid)
        {
            Replace(new[] { this.Customers }, c => c.Guid, guid, null);
        }

        public ManagementSettings ReadManagement()
        {
            return this.Manager.Management;
        }

        public void UpdateManagement(ManagementSettings settings)
        {
            this.Manager.Management = settings;
        }

        public ConnectionSettings CreateConnection(Guid customerGuid)
        {
            return new ConnectionSettings() { Guid = Guid.NewGuid() };
        }

        public void AddConnection(ConnectionSettings settings, Guid customerGuid)
        {
            // Find throws ManagementException for an unknown customer guid, so nothing is added.
            Find(this.Customers, c => c.Guid, customerGuid).Connections.Add(settings);
        }

        public ConnectionSettings ReadConnection(Guid guid)
        {
            return this.Manager.EnumerateConnectionInfos().FirstOrDefault(c => c.Guid == guid);
        }

        public void UpdateConnection(ConnectionSettings settings)
        {
            Replace(this.ConnectionLists, c => c.Guid, settings.Guid, settings);
        }

        public void DeleteConnection(Guid guid)
        {
            Replace(this.ConnectionLists, c => c.Guid, guid, null);
        }

        public UserSettings CreateUser(Guid connectionGuid)
        {
            return new UserSettings() { Guid = Guid.NewGuid() };
        }

        public void AddUser(UserSettings settings, Guid connectionGuid)
        {
            // Searches connections across all customers; an unknown connection guid throws before
            // the user is added.
            Find(this.Manager.EnumerateConnectionInfos(), c => c.Guid, connectionGuid).Users.Add(settings);
        }

        public UserSettings ReadUser(Guid guid)
        {
            return this.UserLists.SelectMany(l => l).FirstOrDefault(u => u.Guid == guid);
        }

        public void UpdateUser(UserSettings settings)
        {
            Replace(this.UserLists, u => u.Guid, settings.Guid, settings);
        }

        public void DeleteUser(Guid guid)
        {
            Replace(this.UserLists, u => u.Guid, guid, null);
        }

        public void Save()
        {
            this.configurationManager.SaveSettings();
        }

        /// <summary>
        /// Returns the first item whose guid matches, walking the sequence in order. With no match
        /// it throws rather than returning null, so callers can use the result directly.
        /// </summary>
        private static T Find<T>(IEnumerable<T> items, Func<T, Guid> guidOf, Guid guid)
        {
            foreach (T item in items)
            {
                if (guidOf(item) == guid)
                {
                    return item;
                }
            }
            throw new ManagementException("Kunde inte hitta objekt med guid " + guid);
        }

        /// <summary>
        /// Puts settings in place of the item with the guid, or removes that item when settings is
        /// null.
        /// </summary>
        private static void Replace<T>(IEnumerable<List<T>> lists, Func<T, Guid> guidOf, Guid guid, T settings) where T : class
        {
            // Lists are searched in order, and only the first match is touched; with duplicate
            // guids, any later copy stays. Example: UserLists over connections A and B, with the
            // guid found at B index 2, replaces or removes B[2] and returns.
            foreach (List<T> list in lists)
            {
                int index = list.FindIndex(item => guidOf(item) == guid);
                if (index >= 0)
                {
                    if (settings == null)
                    {
                        list.RemoveAt(index);
                    }
                    else
                    {
                        list[index] = settings;
                    }
                    // Returns as soon as one item is handled, so the throw below is reached only
                    // when no list holds the guid.
                    return;
                }
            }
            throw new ManagementException("Kunde inte hitta objekt med guid " + guid);
        }
    }
}
