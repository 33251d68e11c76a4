/*
 * Hosts one process-wide manager for server instances behind .NET Remoting. Callers first obtain
 * it through GetServiceManager, then call InitializeService. That opens the IPC and optional TCP
 * channels, builds a map of ServerInstanceHost objects keyed by version Guid, and starts those
 * marked AutoStart. A background thread retries scheduler startup every minute. A shared list of
 * started connection Guids lets each connection's scheduler be started only once across instances.
 * The static _monitor lock guards the instance map, and the list is locked on itself.
 * ShutDownService unregisters channels, stops every instance in parallel and clears the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using Cydemex.TalroZa.HostingContract;
using Cydemex.TalroZa.Server.Configuration.TalroZaServicesSettings;
using Cydemex.TalroZa.Server.Configuration.CydemexServerSettings;
using Cydemex.TalroZa.Server.Configuration.CydemexServerSettings.Connections;
using Cydemex.TalroZa.Server.Configuration.Management;
using Cydemex.TalroZa.Server.Diagnostics;
using Cydemex.TalroZa.Server.Management;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using System.Text;

namespace Cydemex.TalroZa.Server.GallaLin
{
    public class ServiceManager : ManagerBase, IServiceManager
    {
        /// <summary>
        /// Passed as the IPC port name when the IPC channel is created.
        /// </summary>
        public const string IpcPortName = "TalroZaServices";

        #region Fields

        /// <summary>
        /// Taken by singleton creation, initialize, shutdown, load, start, stop, GetInstances and
        /// each scheduler pass, so those never overlap.
        /// </summary>
        private static object _monitor = new object();

    	/// <summary>
    	/// When set, ReportTracking sends messages here as well as to the event log.
    	/// </summary>
    	public static ICydemexServerTrackingHandler CydemexServerTrackingHandler;
    	private static ServiceManager _serviceManager;

        /// <summary>
        /// Connection Guids whose scheduler has started in some instance, with no duplicates; every
        /// access locks the list itself.
        /// </summary>
        private List<Guid> _startedSchedulerConnections = new List<Guid>();

        private IChannel _serviceTcpChannel = null;
        private IChannel _serviceIpcChannel = null;

        private TalroZaServicesSettings _talroZaServicesSettings;
        private IServiceCrudOperations _serviceCrudOperationManager;

        /// <summary>
        /// Null before InitializeService and after ShutDownService; keyed by version Guid.
        /// </summary>
        private InstanceDictionary<Guid, ServerInstanceHost> _cydemexServerInstances;
        /// <summary>
        /// The scheduler loop compares itself with this field and exits once it is replaced or
        /// cleared.
        /// </summary>
        private Thread _schedulerThread;
        #endregion Fields

        /// <summary>
        /// A dictionary that also writes each add and remove to PersistentInstanceManager when
        /// UseAdministrationDatabase is set. The key must format as a Guid, and the value must be a
        /// ServerInstanceHost.
        /// </summary>
        private class InstanceDictionary<T0, T1> : Dictionary<T0, T1>
        {
            /// <summary>
            /// The database call runs before base.Add.
            /// </summary>
            public void AddInstance(T0 key, T1 value)
            {
                if (PersistentInstanceManager.UseAdministrationDatabase)
                {
                    Guid guid = new Guid(key.ToString());
                    var cydemexServerInstance = value as ServerInstanceHost;
                    PersistentInstanceManager.Instance().TryAddInstance(guid, cydemexServerInstance.GetConnectionInfo());
                }

                base.Add(key, value);
            }

            /// <summary>
            /// The database removal is attempted even when the key is absent. The result is whether
            /// the in-memory entry was removed.
            /// </summary>
            public bool RemoveInstance(T0 key)
            {
                if (PersistentInstanceManager.UseAdministrationDatabase)
                {
                    Guid guid = new Guid(key.ToString());
                    PersistentInstanceManager.Instance().RemoveInstance(guid);
                }

                return base.Remove(key);
            }
        }


		#region Constructor

		/// <summary>
		/// Private, so GetServiceManager is the only way to create it.
		/// </summary>
		private ServiceManager()
			: base("TalroZaService.config")
		{
            // Setup .NET Remoting
            RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off;
            // A lease time of zero gives remoted objects an infinite lifetime.
            LifetimeServices.LeaseTime = TimeSpan.Zero;
            LifetimeServices.RenewOnCallTime = TimeSpan.Zero;
            LifetimeServices.SponsorshipTimeout = TimeSpan.Zero;

            RemotingConfiguration.CustomErrorsEnabled(false);

            // SingleCall creates a new ServiceConnector for every remote call. The object URI is
            // the type's full name.
            var remotingType = typeof(ServiceConnector);
            RemotingConfiguration.RegisterWellKnownServiceType(
                remotingType,
                remotingType.FullName,
                WellKnownObjectMode.SingleCall);
		}

		#endregion Constructor

		#region Properties

    	/// <summary>
    	/// Loaded on first use. ConfigFileChanged clears the field so the next access reloads the
    	/// file.
    	/// </summary>
    	private TalroZaServicesSettings TalroZaServicesSettings
        {
            get
            {
                if (_talroZaServicesSettings == null)
                {
                    _talroZaServicesSettings = TalroZaServicesSettings.LoadSettings(GetSettingsFilename());
                }
                return _talroZaServicesSettings;
            }
        }

        #endregion Properties
        
        #region Methods



        /// <summary>
        /// Created once with the settings object current at that moment. Clearing the settings
        /// cache later does not replace it.
        /// </summary>
        public IServiceCrudOperations GetCrudOperationManager()
        {
            if (_serviceCrudOperationManager == null)
            {
                _serviceCrudOperationManager = new ServiceCrudOperationManager(TalroZaServicesSettings, GetSettingsFilename());
            }
            return _serviceCrudOperationManager;
        }

        #region Reset and start/stop instances on service

		/// <summary>
		/// Channel setup runs on every call; its null checks keep it from registering twice.
		/// Instance loading, autostart and the scheduler thread only run while the map is null.
		/// </summary>
		public void InitializeService()
		{
			lock (_monitor)
			{
                SetupRemoting();
                AppDomainExceptionLogger.SetupErrorHandlers(AppDomain.CurrentDomain);
				if (_cydemexServerInstances == null)
				{
					CheckSchedulerDependency();

					_cydemexServerInstances = new InstanceDictionary<Guid, ServerInstanceHost>();

                    // LoadInstances takes _monitor again. C# locks are reentrant on the same
                    // thread, so this does not deadlock.
                    LoadInstances();

                    // Instances without AutoStart stay loaded but stopped until StartInstance is
                    // called.
                    foreach(ServerInstanceHost cydemexServerInstance in _cydemexServerInstances.Values)
                    {
                        if (cydemexServerInstance.AutoStart)
                        {
                			cydemexServerInstance.Start();
                        }
                    }


                    // A background thread does not keep the process alive. Assigning the field
                    // before Start makes the new thread recognise itself.
                    _schedulerThread = new Thread(ScheduleConnections) { IsBackground = true };
                    _schedulerThread.Start();
				}
			}
		}

		private static void ReportTracking(string message)
		{
			if (CydemexServerTrackingHandler != null)
			{
				CydemexServerTrackingHandler.Report(message);
			}
			CydemexEventLog.EventLogWriteInformation(message);
		}

        /// <summary>
        /// Channels are unregistered first so no new remote calls arrive. Each instance is then
        /// stopped on its own thread, and all are joined. The map is cleared directly, not through
        /// RemoveInstance, so persistent records are left in place. A null _schedulerThread ends
        /// the scheduler loop when it next wakes.
        /// </summary>
        public void ShutDownService()
        {
			lock (_monitor)
			{
                UnregisterChannels();

                if (_cydemexServerInstances != null)
                {
					var threadlist = new List<Thread>();

                    foreach (ServerInstanceHost cydemexServerInstance in _cydemexServerInstances.Values)
                    {
						threadlist.Add(cydemexServerInstance.StopInBackground());
                    }
					foreach (var thread in threadlist)
					{
						thread.Join();
					}

                    _cydemexServerInstances = null;
                    _schedulerThread = null;
                }
            }
        }

		/// <summary>
		/// Requires the map created by InitializeService. An instance is kept if its key equals any
		/// customer connection Guid or it is running. For example, key C matching no connection and
		/// stopped is removed, but kept if running. Then every version in the service settings
		/// without an entry is added.
		/// </summary>
		public void LoadInstances()
		{
			lock (_monitor)
			{
				CheckSchedulerDependency();
				ConfigurationManager.GetConfigurationManager().ReloadSettings();

				TalroZaServicesSettings serviceSettings = TalroZaServicesSettings;
				List<CustomerSettings> customersSettings = ConfigurationManager.GetConfigurationManager().CydemexServerConnectionManager.GetCustomerSettingsList();

				var removables = new List<Guid>();

				// Check for instances to remove
				foreach (Guid guid in _cydemexServerInstances.Keys)
				{
					bool found = false;

					// Check customer settings for instance
					foreach (CustomerSettings customer in customersSettings)
					{
						// Check this customer's connections for instance
						foreach (var connection in customer.Connections)
						{
							if (guid == connection.Guid)
							{
								found = true;
							}
						}
					}

					if (!found)
					{
						if (_cydemexServerInstances[guid].GetConnectionInfo().IsRunning == false)
						{
							removables.Add(guid);
						}
					}
				}

				// Remove unused instances
				foreach (Guid guidToDelete in removables)
				{
					_cydemexServerInstances.RemoveInstance(guidToDelete);
				}

				// Load any instances not running.
				foreach (VersionSettings versionSettings in serviceSettings.VersionSettingsList)
				{
					// Existing entries are not refreshed here; StartInstance rebuilds one from
					// current settings.
					if (!_cydemexServerInstances.ContainsKey(versionSettings.Guid))
					{
						// Passes true as the last GetOrCreate argument, where
						// ReloadCydemexServerInstance passes false.
						_cydemexServerInstances.AddInstance(
								versionSettings.Guid,
								ServerInstanceHost.GetOrCreate(
									versionSettings.Guid,
									versionSettings.Name,
									versionSettings,
									versionSettings.TcpPort,
									true));
					}
				}
			}
		}
        
		/// <summary>
		/// Throws ManagementException if the Guid is unknown or the instance is already running,
		/// and wraps any reload failure the same way. Does nothing when the service is not
		/// initialized.
		/// </summary>
		public void StartInstance(Guid instanceGuid)
		{
			lock (_monitor)
			{
                if (_cydemexServerInstances != null)
                {
                    if (_cydemexServerInstances.ContainsKey(instanceGuid))
                    {
                        if (_cydemexServerInstances[instanceGuid].GetConnectionInfo().IsRunning)
                        {
                            throw new ManagementException("CydemexServer-instansen kunde inte startas eftersom den redan kör!");
                        }
                    }
                    else
                    {
                        throw new ManagementException("Kunde inte hitta instans med guid " + instanceGuid);
                    }

                    try
                    {
                        ReloadCydemexServerInstance(instanceGuid);
                    }
                    catch (Exception ex)
                    {
                        throw new ManagementException("Kunde inte ladda om CydemexServer-instansen", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Loads an instance from settings and the settings from schedules
        /// </summary>
		private void ReloadCydemexServerInstance(Guid instanceGuid)
		{
            // Keeps the old host's port rather than the port in the version settings.
            int port = 0;
            if (_cydemexServerInstances.ContainsKey(instanceGuid))
            {
                port = _cydemexServerInstances[instanceGuid].GetConnectionInfo().Port;
            }
            else
            {
                throw new ManagementException("Kunde inte hitta instans med guid " + instanceGuid);
            }

			// Releases this instance's connections from the shared list so its fresh host can
			// schedule them again.
			foreach (Guid connectionGuid in _cydemexServerInstances[instanceGuid].SchedulerInfo.StartedSchedulerConnections)
			{
				lock (_startedSchedulerConnections)
				{
					_startedSchedulerConnections.Remove(connectionGuid);
				}
			}

            // If no version setting matches afterwards, the instance stays removed and the method
            // returns without error.
            _cydemexServerInstances.RemoveInstance(instanceGuid);

            

            TalroZaServicesSettings serviceSettings = TalroZaServicesSettings;
            List<CustomerSettings> customersSettings = ConfigurationManager.GetConfigurationManager().CydemexServerConnectionManager.GetCustomerSettingsList();



            foreach (VersionSettings versionSettings in serviceSettings.VersionSettingsList)
            {
                if (versionSettings.Guid.Equals(instanceGuid))
                {
                    var cydemexServerInstance = ServerInstanceHost.GetOrCreate(
                                                                        versionSettings.Guid,
                                                                        versionSettings.Name,
                                                                        versionSettings,
                                                                        port,
                                                                        false);
                    
					cydemexServerInstance.UpdateSettings(versionSettings);
					cydemexServerInstance.Start();


					lock (_startedSchedulerConnections)
					{
						SchedulerInfo info = cydemexServerInstance.StartSchedulers(_startedSchedulerConnections.ToArray());
						// Where is evaluated lazily, so each Guid is tested against the list as it
						// grows, and a repeated Guid in info is added once.
						foreach (Guid guid in info.StartedSchedulerConnections.Where(TestNotScheduled))
						{
							_startedSchedulerConnections.Add(guid);
						}
					}

                    // Inkludera serverinstansen i schemaläggningentråden
					_cydemexServerInstances.AddInstance(instanceGuid, cydemexServerInstance);

                    return;
                }
            }
		}

		/// <summary>
		/// The instance stays in the map, and its connection Guids stay in the shared list. An
		/// unknown Guid or an uninitialized service is a no-op.
		/// </summary>
		public void StopInstance(Guid instanceGuid)
		{
			lock (_monitor)
			{
                if (_cydemexServerInstances != null)
                {
					var threadlist = new List<Thread>();
					if (_cydemexServerInstances.ContainsKey(instanceGuid))
					{
						threadlist.Add(
							_cydemexServerInstances[instanceGuid].StopInBackground());
					}
					foreach (var thread in threadlist)
					{
						thread.Join();
					}
                }
            }
        }


        #endregion Reset and start/stop instances on service


        #region Handle channels
        /// <summary>
        /// The IPC channel is always opened. TCP is opened only when ServiceTcpPort is non-zero,
        /// bound to ServiceBindToIP. If TCP fails after IPC succeeded, IPC stays registered and is
        /// skipped on the next call.
        /// </summary>
        void SetupRemoting()
        {
            //Enable the IPC channel
             var settings = TalroZaServicesSettings;

            try
            {
                if (_serviceIpcChannel == null)
                {
                	_serviceIpcChannel = RemotingChannelFactory.Server.CreateIpcChannelRemotingSettings(IpcPortName);
					ChannelServices.RegisterChannel(_serviceIpcChannel, false);
                }

                //Enable the TCP channel
                if (_serviceTcpChannel == null && settings.ServiceTcpPort != 0)
                {
                	_serviceTcpChannel = RemotingChannelFactory.Server.CreateTcpChannelRemotingSettings(
						settings.ServiceTcpPort, 
						settings.ServiceBindToIP);
					ChannelServices.RegisterChannel(_serviceTcpChannel, false);
                }
            }
            catch (Exception ex)
            {
				throw new ManagementException("Kunde inte initiera channels. Detta kan bero på att det redan finns en TalroZaService som är igång på samma maskin! " +
					ex.Message);
            }
        }

        /// <summary>
        /// Clearing the fields lets a later SetupRemoting create and register new channels.
        /// </summary>
        private void UnregisterChannels()
        {
			if (_serviceIpcChannel != null)
			{
				ChannelServices.UnregisterChannel(_serviceIpcChannel);
				_serviceIpcChannel = null;
			}
			if (_serviceTcpChannel != null)
			{
				ChannelServices.UnregisterChannel(_serviceTcpChannel);
				_serviceTcpChannel = null;
			}
		}
        #endregion Handle channels


        #endregion Methods


        #region IServiceManager Members

		/// <summary>
		/// Creation happens under _monitor, so concurrent first calls share one instance.
		/// </summary>
		public static ServiceManager GetServiceManager()
		{
			lock (_monitor)
			{
				if (_serviceManager == null)
				{
					_serviceManager = new ServiceManager();
				}
				return _serviceManager;
			}
		}

        /// <summary>
        /// Copies under the lock and sorts outside it. Returns an empty array before
        /// initialization.
        /// </summary>
        InstanceConnectionInfo[] IServiceManager.GetInstances()
        {
            var infoList = new List<InstanceConnectionInfo>();
            lock (_monitor)
            {
                if (_cydemexServerInstances != null)
                {
                    foreach (var keyvalue in _cydemexServerInstances)
                    {
                        infoList.Add(keyvalue.Value.GetConnectionInfo());
                    }
                }
            }
            infoList.Sort(InstanceConnectionInfo.CompareInstance);

            return infoList.ToArray();
        }

        /// <summary>
        /// Returns the same local list as GetInstances.
        /// </summary>
        InstanceConnectionInfo[] IServiceManager.GetAllInstancesGlobally()
        {
            return ((IServiceManager)this).GetInstances();
        }

        /// <summary>
        /// Read from settings, not from the map, so it can include versions not yet loaded.
        /// </summary>
        public VersionSettings[] GetVersions()
        {
            return TalroZaServicesSettings.VersionSettingsList.ToArray();
        }

        public string ServiceServerName
        {
            get { return Environment.MachineName; }
        }

        /// <summary>
        /// Yields "0" when the TCP channel is disabled.
        /// </summary>
        public string ServiceServerPort
        {
            get { return TalroZaServicesSettings.ServiceTcpPort.ToString(); }
        }

        #endregion

        /// <summary>
        /// True as soon as any connection's remoting MachineName differs from the empty string; a
        /// null MachineName also counts.
        /// </summary>
        private bool CheckSchedulerDependency()
        {
            List<CustomerSettings> customersSettings = ConfigurationManager.GetConfigurationManager().CydemexServerConnectionManager.GetCustomerSettingsList();

            foreach (CustomerSettings customersSetting in customersSettings)
            {
                foreach (ConnectionSettings connectionSettings in customersSetting.Connections)
                {
                    if (connectionSettings.RemotingSettings.MachineName != string.Empty)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only the settings cache is cleared. Loaded instances and the CRUD manager keep the
        /// objects they already hold.
        /// </summary>
        public override void ConfigFileChanged()
        {
			_talroZaServicesSettings = null;
        }

		/// <summary>
		/// Each pass snapshots the map and tries StartSchedulers for AutoStart instances. On the
		/// first pass every instance is tried; afterwards only those with unscheduled connections.
		/// Newly started connections are logged. A failure in one instance is logged and the rest
		/// continue. Passes are one minute apart.
		/// </summary>
		private void ScheduleConnections()
		{
			bool doFirstRun = true;
			bool runContinue = true;
			bool writeEventLogSchedulerThreadStarted = true;
			
			while (runContinue)
			{
				try
				{
					bool wasConnectionsScheduled = false;
					var cacheMessages = new StringBuilder();
					ServerInstanceHost[] cydemexServerInstances;

					// The pass works on a copy taken under the monitor; a thread that a shutdown or a
					// later InitializeService has replaced ends here.
					lock (_monitor)
					{
						// After ShutDownService this field is null, so the loop returns before
						// touching the cleared map.
						if (_schedulerThread != Thread.CurrentThread)
						{
							return;
						}
						cydemexServerInstances = _cydemexServerInstances.Values.ToArray();
					}

					foreach (ServerInstanceHost cydemexServerInstance in cydemexServerInstances)
					{
						DateTime schedTimerInit = DateTime.Now;
						try
						{
							if ((cydemexServerInstance.SchedulerInfo.NotScheduled.Length > 0) || doFirstRun)
							{
								if (cydemexServerInstance.AutoStart)
								{
									lock (_startedSchedulerConnections)
									{
										int oldScheduledConnectionsCount = cydemexServerInstance.SchedulerInfo.StartedSchedulerConnections.Length;

										// Försök schemalägga fler anslutningar
										SchedulerInfo info = cydemexServerInstance.StartSchedulers(_startedSchedulerConnections.ToArray());

										// Only a change in count is logged, for example 2 before
										// and 3 after. A different set of the same size is not
										// reported.
										if (oldScheduledConnectionsCount != info.StartedSchedulerConnections.Length)
										{
											wasConnectionsScheduled = true;
											IEnumerable<Guid> newlyStartedConnections = info.StartedSchedulerConnections.Where(TestNotScheduled);
											cacheMessages.AppendLine(string.Format("Instansen {0} schemalägger:", cydemexServerInstance.Name));
											ConnectionNameInfo[] connectionNameInfoList = ConfigurationManager.GetConfigurationManager().CydemexServerConnectionManager.EnumerateAllConnections();

											foreach (Guid startedGuid in newlyStartedConnections)
											{
												// The name is null when no connection matches. Two
												// connections with the same Guid make
												// SingleOrDefault throw, which the per-instance
												// catch logs.
												cacheMessages.AppendLine(string.Format("\tAnslutning {0}.", connectionNameInfoList.Where(c => c.Guid == startedGuid).Select(c => c.Name).SingleOrDefault()));
												_startedSchedulerConnections.Add(startedGuid);
											}
										}
									}
								}
							}
						}
						catch (Exception ex)
						{
							CydemexEventLog.EventLogWriteError(string.Format("Fel vid uppstart av instans {0}. Felmeddelande: {1}", cydemexServerInstance.Name, ex.Message));
						}

						// On the first pass the time is reported for every instance, including
						// ones that were skipped.
						if (doFirstRun)
						{
							ReportTracking(string.Format("Instansen {0} startade eventuella schemaläggare på {1} sekunder",
								cydemexServerInstance.Name,
								(DateTime.Now - schedTimerInit).TotalSeconds.ToString()));
						}
					}

                    var cacheMessagesToLog = new StringBuilder();

					if (wasConnectionsScheduled)
					{
                        cacheMessagesToLog.AppendLine("Sammanfattning schemaläggning:");
                        cacheMessagesToLog.Append(cacheMessages);
					}
                    else if (doFirstRun)
                    {
                        cacheMessagesToLog.AppendLine("Sammanfattning schemaläggning: Inga anslutningar schemalagda");
                    }

					// Cleared even if the pass failed, so first-run reporting happens only once.
					doFirstRun = false;

                    if (cacheMessagesToLog.Length > 0)
                    {
                        ReportTracking(cacheMessagesToLog.ToString());
                    }
				}
				catch (Exception ex)
				{
					CydemexEventLog.EventLogWriteError(string.Format("Fel vid schemaläggning av anslutningar. Felmeddelande: {0}", ex.Message));
				}

				try
				{

					if (writeEventLogSchedulerThreadStarted)
					{
						CydemexEventLog.EventLogWriteInformation("Processen att initiera schemalagda uppgifter har utförts.");
						writeEventLogSchedulerThreadStarted = false;
					}

					// 60000 ms, so a shutdown or replacement takes effect up to a minute later.
					Thread.Sleep(60000);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Has no lock of its own. Both callers hold the lock on _startedSchedulerConnections.
		/// </summary>
		private bool TestNotScheduled(Guid guid)
		{
			// Testar om en anslutning redan är schemalagd?
			return !_startedSchedulerConnections.Contains(guid);
		}

	}
}
