/*
 * Holds the deserialized CydemexServer.config data and gives flattened views of every customer's
 * connections.
 */
using System.Collections.Generic;
using System.Linq;
using Cydemex.TalroZa.Server.CommonClasses;
using Cydemex.TalroZa.Server.Configuration.CydemexServerSettings.Connections;

namespace Cydemex.TalroZa.Server.Configuration.CydemexServerSettings
{
    /// <summary>
    /// The contents of CydemexServer.config; remote readers get copies, changes go through
    /// CydemexServerConnectionCrudOperator.
    /// </summary>
    public class CydemexServerConnectionManager : ReleasableMarshalByRefObject
    {
        public List<CustomerSettings> Customers { get; set; } = new List<CustomerSettings>();

        public ManagementSettings Management { get; set; } = new ManagementSettings();

        public List<CustomerSettings> GetCustomerSettingsList()
        {
            return this.Customers;
        }

        public ConnectionSettings[] EnumerateConnectionInfos()
        {
            // Flattens connections in customer order into a new array. Two customers with two and
            // one connections give three elements; no customers give an empty array.
            return this.Customers.SelectMany(c => c.Connections).ToArray();
        }

        public ConnectionNameInfo[] EnumerateAllConnections()
        {
            // Copies only the guid and name of each connection, in the same order as
            // EnumerateConnectionInfos.
            return this.EnumerateConnectionInfos().Select(c => new ConnectionNameInfo() { Guid = c.Guid, Name = c.Name }).ToArray();
        }
    }
}
