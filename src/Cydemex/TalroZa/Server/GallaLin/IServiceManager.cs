/*
 * Declares two contracts. IServiceManager lists, loads, starts and stops the server instances a
 * service hosts, and reports the host's name and port. IServiceCrudOperations reads and changes
 * stored settings for versions, customers, management, connections and users, with Save as a
 * separate step.
 */
using System;
using Cydemex.TalroZa.Server.Configuration.TalroZaServicesSettings;
using Cydemex.TalroZa.Server.Configuration.CydemexServerSettings.Connections;

namespace Cydemex.TalroZa.Server.GallaLin
{
    /// <summary>
    /// ServiceManager implements this. Instances are identified by Guid, and the port is exposed as
    /// a string.
    /// </summary>
    public interface IServiceManager
    {
        InstanceConnectionInfo[] GetInstances();
        InstanceConnectionInfo[] GetAllInstancesGlobally();

        VersionSettings[] GetVersions();
        void LoadInstances();

        void StartInstance(Guid instanceGuid);
        void StopInstance(Guid instanceGuid);

        string ServiceServerName { get; }
        string ServiceServerPort { get; }
    }

    /// <summary>
    /// ServiceManager.GetCrudOperationManager returns an object of this type.
    /// </summary>
    public interface IServiceCrudOperations
    {
        #region Management

        VersionSettings CreateVersion();
        void AddVersion(VersionSettings settings);
        VersionSettings ReadVersion(Guid guid);
        void UpdateVersion(VersionSettings settings);
        void DeleteVersion(Guid guid);

        CustomerSettings CreateCustomer();
        void AddCustomer(CustomerSettings settings);
        CustomerSettings ReadCustomer(Guid guid);
        void UpdateCustomer(CustomerSettings settings);
        void DeleteCustomer(Guid guid);

        ManagementSettings ReadManagement();
        void UpdateManagement(ManagementSettings settings);

        /// <summary>
        /// Connections take the Guid of their customer and users the Guid of their connection, so
        /// the parent must exist first.
        /// </summary>
        ConnectionSettings CreateConnection(Guid customerGuid);
        void AddConnection(ConnectionSettings settings, Guid customerGuid);
        ConnectionSettings ReadConnection(Guid guid);
        void UpdateConnection(ConnectionSettings settings);
        void DeleteConnection(Guid guid);

        UserSettings CreateUser(Guid connectionGuid);
        void AddUser(UserSettings settings, Guid connectionGuid);
        UserSettings ReadUser(Guid guid);
        void UpdateUser(UserSettings settings);
        void DeleteUser(Guid guid);

        /// <summary>
        /// Kept apart from the Add, Update and Delete members, so callers decide when changes are
        /// written.
        /// </summary>
        void Save();

        #endregion
    }
}
