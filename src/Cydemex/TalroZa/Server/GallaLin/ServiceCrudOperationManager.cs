/*
 * Manages create, read, update and delete requests over two settings stores: version entries kept
 * in the TalroZaServicesSettings object given to the constructor, and customers, management,
 * connections and users, which are handed on to the connection CRUD operator from
 * ConfigurationManager.GetConfigurationManager(). Each successful change sets a dirty flag for its
 * store. Save writes each store whose flag is set and then clears that flag. Version work and
 * every flag read or write run under lock(this), while the handed-on operator calls run outside
 * the lock. A version cannot be deleted while any connection refers to it by name.
 */
namespace Cydemex.TalroZa.Server.GallaLin
{
    using Cydemex.TalroZa.HostingContract;
    using Cydemex.TalroZa.Server.CommonClasses;
    using Cydemex.TalroZa.Server.Configuration.TalroZaServicesSettings;
    using Cydemex.TalroZa.Server.Configuration.CydemexServerSettings;
    using Cydemex.TalroZa.Server.Configuration.CydemexServerSettings.Connections;
    using System;
    using CydemexServerSettings = Cydemex.TalroZa.Server.Configuration.CydemexServerSettings;

    public class ServiceCrudOperationManager : ReleasableMarshalByRefObject, IServiceCrudOperations
    {
        /// <summary>
        /// Set by AddVersion and DeleteVersion. It tells Save to write _settings to
        /// _serviceSettingsPath.
        /// </summary>
        private bool _settingsHasChanged = false;
        /// <summary>
        /// Set after each handed-on add, update or delete returns. If that call throws, the flag is
        /// never reached and stays as it was.
        /// </summary>
        private bool _cydemexServerSettingsHasChanged = false;
        private TalroZaServicesSettings _settings = null;
        /// <summary>
        /// Passed as is to SaveSettings. It is not checked here.
        /// </summary>
        private string _serviceSettingsPath = null;

        public ServiceCrudOperationManager(TalroZaServicesSettings talroZaServicesSettings, string settingsFilePath)
        {
            this._settings = talroZaServicesSettings;
            this._serviceSettingsPath = settingsFilePath;
        }

        /// <summary>
        /// Returns a new entry with a fresh Guid and does not add it to the list. It becomes part
        /// of the settings only when passed to AddVersion, so two calls give two separate, unsaved
        /// Guids.
        /// </summary>
        VersionSettings IServiceCrudOperations.CreateVersion()
        {
            return new VersionSettings() { Guid = Guid.NewGuid() };
        }

        void IServiceCrudOperations.AddVersion(VersionSettings settings)
        {
            lock (this)
            {
                // Only names are compared, through GetVersionByName. The comparison is exact and
                // case-sensitive, so "V1" blocks a second "V1" but not "v1". On rejection the list
                // and the flag are left unchanged.
                if (!this.IsVersionNameValid(settings))
                {
                    throw new CydemexServerSettings.ManagementException("Version med samma namn eller sökväg finns redan");
                }

                this._settings.VersionSettingsList.Add(settings);
                _settingsHasChanged = true;
            }
        }

        VersionSettings IServiceCrudOperations.ReadVersion(Guid guid)
        {
            lock (this)
            {
                // Returns null for an unknown Guid rather than throwing.
                return GetVersionByGuid(guid);
            }
        }

        void IServiceCrudOperations.UpdateVersion(VersionSettings settings)
        {
            // Always throws. Versions can only be added or removed.
            throw new Exception("Det är inte möjligt att uppdatera version");
        }

        void IServiceCrudOperations.DeleteVersion(Guid guid)
        {
            lock (this)
            {
                // The lookup and the Remove below run under the same lock, so another
                // DeleteVersion cannot remove the entry in between.
                var versionSettings = GetVersionByGuid(guid);

                if (versionSettings != null)
                {
                    var configurationManager = CydemexServerSettings.ConfigurationManager.GetConfigurationManager();
                    var connectionsInfoList = configurationManager.CydemexServerConnectionManager.EnumerateConnectionInfos();

                    // The version is refused if any connection's CydemexServerVersionName equals
                    // its Name exactly. On refusal the throw leaves the list and the flag
                    // untouched.
                    foreach (var connectionInfo in connectionsInfoList)
                    {
                        if (connectionInfo.CydemexServerVersionName.Equals(versionSettings.Name))
                        {
                            throw new CydemexServerSettings.ManagementException("Versionen används av en eller flera connections och kan inte tas bort");
                        }
                    }

                    this._settings.VersionSettingsList.Remove(versionSettings);
                }
                else
                {
                    // An unknown Guid throws, so the flag below is set only after an actual
                    // removal.
                    throw new CydemexServerSettings.ManagementException("Kunde inte hitta version");
                }

                _settingsHasChanged = true;
            }
        }

        CustomerSettings IServiceCrudOperations.CreateCustomer()
        {
            // Create and Read calls hand on the result and set no flag, so on their own they give
            // Save nothing to write.
            var configurationManager = CydemexServerSettings.ConfigurationManager.GetConfigurationManager();
            return configurationManager.CydemexServerConnectionCrudOperator.CreateCustomer();
        }

        void IServiceCrudOperations.AddCustomer(CustomerSettings settings)
        {
            var configurationManager = CydemexServerSettings.ConfigurationManager.GetConfigurationManager();
            // The operator call runs outside the lock, and only the flag write is guarded. The
            // same pattern holds for every handed-on mutation below.
            configurationManager.CydemexServerConnectionCrudOperator.AddCustomer(settings);
            lock (this)
            {
                _cydemexServerSettingsHasChanged = true;
            }
        }

        CustomerSettings IServiceCrudOperations.ReadCustomer(Guid guid)
        {
            var configurationManager = CydemexServerSettings.ConfigurationManager.GetConfigurationManager();
            return configurationManager.CydemexServerConnectionCrudOperator.ReadCustomer(guid);
        }

        void IServiceCrudOperations.UpdateCustomer(CustomerSettings settings)
        {
            var configurationManager = CydemexServerSettings.ConfigurationManager.GetConfigurationManager();
            configurationManager.CydemexServerConnectionCrudOperator.UpdateCustomer(settings);
            lock (this)
            {
                _cydemexServerSettingsHasChanged = true;
            }
        }

        void IServiceCrudOperations.DeleteCustomer(Guid guid)
        {
            var configurationManager = CydemexServerSettings.ConfigurationManager.GetConfigurationManager();
            configurationManager.CydemexServerConnectionCrudOperator.DeleteCustomer(guid);
            lock (this)
            {
                _cydemexServerSettingsHasChanged = true;
            }
        }

        ManagementSettings IServiceCrudOperations.ReadManagement()
        {
            var configurationManager = CydemexServerSettings.ConfigurationManager.GetConfigurationManager();
            return configurationManager.CydemexServerConnectionCrudOperator.ReadManagement();
        }

        void IServiceCrudOperations.UpdateManagement(ManagementSettings settings)
        {
            var configurationManager = CydemexServerSettings.ConfigurationManager.GetConfigurationManager();
            configurationManager.CydemexServerConnectionCrudOperator.UpdateManagement(settings);
            lock (this)
            {
                _cydemexServerSettingsHasChanged = true;
            }
        }

        ConnectionSettings IServiceCrudOperations.CreateConnection(Guid customerGuid)
        {
            var configurationManager = CydemexServerSettings.ConfigurationManager.GetConfigurationManager();
            return configurationManager.CydemexServerConnectionCrudOperator.CreateConnection(customerGuid);
        }

        void IServiceCrudOperations.AddConnection(ConnectionSettings settings, Guid customerGuid)
        {
            var configurationManager = CydemexServerSettings.ConfigurationManager.GetConfigurationManager();
            configurationManager.CydemexServerConnectionCrudOperator.AddConnection(settings, customerGuid);
            lock (this)
            {
                _cydemexServerSettingsHasChanged = true;
            }
        }

        ConnectionSettings IServiceCrudOperations.ReadConnection(Guid guid)
        {
            var configurationManager = CydemexServerSettings.ConfigurationManager.GetConfigurationManager();
            return configurationManager.CydemexServerConnectionCrudOperator.ReadConnection(guid);
        }

        void IServiceCrudOperations.UpdateConnection(ConnectionSettings settings)
        {
            var configurationManager = CydemexServerSettings.ConfigurationManager.GetConfigurationManager();
            configurationManager.CydemexServerConnectionCrudOperator.UpdateConnection(settings);
            lock (this)
            {
                _cydemexServerSettingsHasChanged = true;
            }
        }

        void IServiceCrudOperations.DeleteConnection(Guid guid)
        {
            var configurationManager = CydemexServerSettings.ConfigurationManager.GetConfigurationManager();
            configurationManager.CydemexServerConnectionCrudOperator.DeleteConnection(guid);
            lock (this)
            {
                _cydemexServerSettingsHasChanged = true;
            }
        }

        UserSettings IServiceCrudOperations.CreateUser(Guid connectionGuid)
        {
            var configurationManager = CydemexServerSettings.ConfigurationManager.GetConfigurationManager();
            return configurationManager.CydemexServerConnectionCrudOperator.CreateUser(connectionGuid);
        }

        void IServiceCrudOperations.AddUser(UserSettings settings, Guid connectionGuid)
        {
            var configurationManager = CydemexServerSettings.ConfigurationManager.GetConfigurationManager();
            configurationManager.CydemexServerConnectionCrudOperator.AddUser(settings, connectionGuid);
            lock (this)
            {
                _cydemexServerSettingsHasChanged = true;
            }
        }

        UserSettings IServiceCrudOperations.ReadUser(Guid guid)
        {
            var configurationManager = CydemexServerSettings.ConfigurationManager.GetConfigurationManager();
            return configurationManager.CydemexServerConnectionCrudOperator.ReadUser(guid);
        }

        void IServiceCrudOperations.UpdateUser(UserSettings settings)
        {
            var configurationManager = CydemexServerSettings.ConfigurationManager.GetConfigurationManager();
            configurationManager.CydemexServerConnectionCrudOperator.UpdateUser(settings);
            lock (this)
            {
                _cydemexServerSettingsHasChanged = true;
            }
        }

        void IServiceCrudOperations.DeleteUser(Guid guid)
        {
            var configurationManager = CydemexServerSettings.ConfigurationManager.GetConfigurationManager();
            configurationManager.CydemexServerConnectionCrudOperator.DeleteUser(guid);
            lock (this)
            {
                _cydemexServerSettingsHasChanged = true;
            }
        }

        /// <summary>
        /// Each store is written only if its flag is set. Each flag is cleared only after its write
        /// returns, so a write that throws leaves its flag set for a later Save to try again. If
        /// the first write throws, the second store is not written on this call.
        /// </summary>
        void IServiceCrudOperations.Save()
        {
            lock (this)
            {
                if (_settingsHasChanged)
                {
                    this._settings.SaveSettings(_serviceSettingsPath);
                    _settingsHasChanged = false;
                }

                if (_cydemexServerSettingsHasChanged)
                {
                    var configurationManager = CydemexServerSettings.ConfigurationManager.GetConfigurationManager();
                    // The operator's own Save decides how its data is stored. Here it is only
                    // called when one of this class's handed-on mutations has succeeded since the
                    // last Save.
                    configurationManager.CydemexServerConnectionCrudOperator.Save();
                    _cydemexServerSettingsHasChanged = false;
                }
            }
        }

        /// <summary>
        /// Returns false when an entry with the same name exists. On an empty list it returns true.
        /// </summary>
        private bool IsVersionNameValid(VersionSettings settings)
        {
            if(GetVersionByName(settings.Name) != null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Scans the list in order and returns the first entry whose Guid matches, or null when
        /// there is none. AddVersion does not check Guids, so if two entries share one, only the
        /// first is found and removed.
        /// </summary>
        private VersionSettings GetVersionByGuid(Guid guid)
        {
            VersionSettings existingVersion = null;
            foreach (var version in this._settings.VersionSettingsList)
            {
                if (version.Guid.Equals(guid))
                {
                    existingVersion = version;
                    break;
                }
            }
            return existingVersion;
        }

        private VersionSettings GetVersionByName(string name)
        {
            VersionSettings existingVersion = null;
            foreach (var version in this._settings.VersionSettingsList)
            {
                // Calls Equals on the stored name. A stored entry with a null Name therefore
                // throws NullReferenceException when the scan reaches it, while a null argument
                // simply matches nothing.
                if (version.Name.Equals(name))
                {
                    existingVersion = version;
                    break;
                }
            }
            return existingVersion;
        }
    }
}
