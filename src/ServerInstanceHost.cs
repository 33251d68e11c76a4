/*
 * Hosts one named server instance in its own application domain, and keeps every such host in a
 * static registry keyed by name. GetOrCreate builds a host once per name, subscribes an assembly
 * resolver on the current domain and fixes the list of assemblies to load. Start creates a fresh
 * domain rooted at the settings' base directory and loads those assemblies from bytes. It then
 * finds activation types through InstanceActivationAttribute on assemblies that share this host's
 * public key, and has each type start remoting. Stop, GetConnectionInfo and StartSchedulers reach
 * those types again by creating objects by name from the recorded activation records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Cydemex.TalroZa.HostingContract;
using Cydemex.TalroZa.Server.Diagnostics;
using Cydemex.TalroZa.Server.Configuration;
using TalroZaServicesSettings = Cydemex.TalroZa.Server.Configuration.TalroZaServicesSettings;
using Cydemex.TalroZa.Server.GallaLin;
using System.IO;

class ServerInstanceHost
{
    /// <summary>
    /// Pairs the full name of an assembly in the instance domain with one type named by its
    /// InstanceActivationAttribute. Start, stop, connection info and scheduling all create objects
    /// of that type from these two names.
    /// </summary>
    private struct ActivationRecord
    {
        public AssemblyName ActivatedAssembly;
        public Type ActivatedType;
        public ActivationRecord(AssemblyName activatedAssembly, Type activatedType)
        {
            this.ActivatedAssembly = activatedAssembly;
            this.ActivatedType = activatedType;
        }
    }
    /// <summary>
    /// Static and shared by every host, so starting or stopping one instance blocks start, stop and
    /// GetConnectionInfo on all others. The monitor is reentrant, which lets PrivateStart call
    /// PrivateStop while holding it.
    /// </summary>
    private static object cleanupSyncObject = new object();
    /// <summary>
    /// Keyed by instance name. GetOrCreate adds to it, and OnAssemblyResolve searches the base
    /// directory of every host stored here.
    /// </summary>
    private static Dictionary<string, ServerInstanceHost> domains = new Dictionary<string, ServerInstanceHost>();

    private delegate void ScheduleHandler(Guid[] AlreadyScheduledConnectionGuids);

    private string name = string.Empty;

    private Guid guid;

    private TalroZaServicesSettings.VersionSettings settings;

    /// <summary>
    /// Null until a start creates the domain, and null again after a stop unloads it. Other methods
    /// test it to tell whether the instance is loaded.
    /// </summary>
    private AppDomain localDomain = null;

    /// <summary>
    /// Rebuilt on each start and set to null on stop. StartSchedulers iterates it without a null
    /// check.
    /// </summary>
    private List<ActivationRecord> activationRecords = null;

    private ResolveEventHandler assemblyResolver = null;

    /// <summary>
    /// Replaced by the fixed list from RetrieveInstanceAssemblies in the constructor.
    /// </summary>
    private IEnumerable<AssemblyEntry> instanceAssemblies = new LinkedList<AssemblyEntry>();
    private bool autostart = false;
    private int dedicatedServerPort = TalroZaServicesSettings.VersionSettings.DefaultTcpPort;

    public string Name
    {
        get { return this.name; }
    }

    /// <summary>
    /// Only stores the new settings. A running domain keeps its old base directory; the new base
    /// directory and bind address apply from the next start, and the resolver's directory search
    /// uses them at once.
    /// </summary>
    public void UpdateSettings(TalroZaServicesSettings.VersionSettings settings)
    {
        this.settings = settings;
    }

    public int DedicatedPort
    {
        get { return this.dedicatedServerPort; }
    }

    public bool AutoStart
    {
        get { return this.autostart; }
    }

    SchedulerInfo schedulerInfo = new SchedulerInfo();
    public SchedulerInfo SchedulerInfo
    {
        get { return this.schedulerInfo; }
    }

    /// <summary>
    /// Guards only isStarted. It is separate from the static lock, so IsStarted can be read without
    /// waiting for a start or stop of any host.
    /// </summary>
    private object serviceManagerActionLock = new object();
    private bool isStarted = false;
    public bool IsStarted
    {
        get
        {
            lock (serviceManagerActionLock)
            {
                return this.isStarted;
            }
        }
    }
    #region [Services-kontrakt]
    private void PrivateStart()
    {
        lock (cleanupSyncObject)
        {
            // A restart tears down the previous domain first. PrivateStop takes the same static
            // lock again on this thread, which the reentrant monitor allows.
            if (this.localDomain != null)
            {
                this.PrivateStop();
            }
            try
            {
                ISupportsCydemexServerTracking supportsCydemexServerTracking = null;

                AppDomainSetup domainSetup = new AppDomainSetup();
                // The new domain is named after the instance and rooted at its base directory.
                domainSetup.ApplicationBase = this.settings.BaseDirectory;

                this.localDomain = AppDomain.CreateDomain(this.name, null, domainSetup);
                this.activationRecords = new List<ActivationRecord>();
                AppDomainExceptionLogger.SetupErrorHandlers(this.localDomain);
                foreach (AssemblyEntry assemblyName in this.instanceAssemblies)
                {
                    try
                    {
                        byte[] assemblyContent = null;
                        // An assembly file missing from the base directory is skipped without any
                        // log entry.
                        if (File.Exists(Path.Combine(this.settings.BaseDirectory, assemblyName.NameOfAssembly)))
                        {
                            assemblyContent = GetFileContent(Path.Combine(this.settings.BaseDirectory, assemblyName.NameOfAssembly));
                        }
                        if (assemblyContent != null)
                        {
                            Assembly loaded = this.localDomain.Load(assemblyContent);
                            // A loaded assembly whose public key differs from this host's own
                            // assembly causes an error log, a stop and a kill of the whole
                            // process. No instance keeps running after that.
                            if (!loaded.GetName().GetPublicKey().SequenceEqual(this.GetType().Assembly.GetName().GetPublicKey()))
                            {
                                CydemexEventLog.EventLogWriteError("En assembly laddades som inte kommer från Nordvik Systems.TalroZaServices stoppades.");
                                PrivateStop();
                                Process.GetCurrentProcess().Kill();
                                return;
                            }
                        }
                    }
                    catch (Exception ae)
                    {
                        // A failure to read or load one assembly is logged, and the loop goes on
                        // with the next entry.
                        string debugString = "Assemblyt '" + assemblyName.NameOfAssembly + "' kunde inte laddas. " + ae.Message;
                        CydemexEventLog.EventLogWriteError(debugString);
                        ServiceManager.CydemexServerTrackingHandler?.Report(debugString);
                    }
                }
                // Every assembly now in the domain is checked, including any that were pulled in
                // as dependencies. Only those with the host's public key are kept. Each attribute
                // yields one record, so an assembly carrying two attributes gives two records.
                foreach (Assembly assembly in this.localDomain.GetAssemblies())
                {
                    if
                    (
                        assembly.GetName().GetPublicKey().SequenceEqual(this.GetType().Assembly.GetName().GetPublicKey())
                    )
                    {
                        object[] attributes = assembly.GetCustomAttributes(typeof(InstanceActivationAttribute), true);
                        if (attributes.Length > 0)
                        {
                            AssemblyName actual = new AssemblyName(assembly.FullName);
                            foreach (InstanceActivationAttribute item in attributes)
                            {
                                this.activationRecords.Add(new ActivationRecord(actual, item.ActivationType));
                            }
                        }
                    }
                }
                foreach (ActivationRecord item in this.activationRecords)
                {
                    try
                    {
                        object value = this.localDomain.CreateInstanceAndUnwrap(item.ActivatedAssembly.Name, item.ActivatedType.FullName);
                        try
                        {
                            // Tracking is attached only when a handler is registered. Any failure
                            // is ignored so that it cannot prevent the remoting start below.
                            if (ServiceManager.CydemexServerTrackingHandler != null)
                            {
                                supportsCydemexServerTracking = value as ISupportsCydemexServerTracking;
                                if (supportsCydemexServerTracking != null)
                                {
                                    supportsCydemexServerTracking.StartTracking(ServiceManager.CydemexServerTrackingHandler);
                                }
                            }
                        }
                        catch
                        {
                        }
                        IConfigureRemoting config = value as IConfigureRemoting;
                        if (config != null)
                        {
                            try
                            {
                                // Starts remoting with this host's guid, name and port and the
                                // settings' bind address.
                                config.StartRemoting(this.guid, this.name, this.dedicatedServerPort, this.settings.BindToIP);
                                string debugString = string.Format("CydemexServer-instansen {0} : {1} har startats", this.name, this.dedicatedServerPort);
                                // The event log is written in both branches. The tracking report
                                // is sent only when this object supports tracking.
                                if (supportsCydemexServerTracking != null)
                                {
                                    CydemexEventLog.EventLogWriteInformation(debugString);
                                    ServiceManager.CydemexServerTrackingHandler?.Report(debugString);
                                }
                                else
                                {
                                    CydemexEventLog.EventLogWriteInformation(debugString);
                                }
                            }
                            catch (Exception ae)
                            {
                                string debugString = "CydemexServer-instansen '" + this.name + "' kunde inte startas. " + ae.Message;
                                CydemexEventLog.EventLogWriteError(debugString);
                                ServiceManager.CydemexServerTrackingHandler?.Report(debugString);
                            }
                        }
                        else
                        {
                            string debugString = "Objektet '" + item.ActivatedType.FullName + "' saknar impementation av interfacet 'IInstanceActivation'.";
                            CydemexEventLog.EventLogWriteError(debugString);
                            ServiceManager.CydemexServerTrackingHandler?.Report(debugString);
                        }
                    }
                    catch (Exception ae)
                    {
                        // A failure to create or configure one type is logged, and the remaining
                        // records are still processed.
                        string debugString = "Det gick inte att aktivera objektet '" + item.ActivatedType.FullName + "'. " + ae.Message;
                        CydemexEventLog.EventLogWriteError(debugString);
                        ServiceManager.CydemexServerTrackingHandler?.Report(debugString);
                    }
                }
            }
            catch (Exception ae)
            {
                // An error outside the per-record handling, such as failing to create the domain,
                // ends the start. The domain may then be left partly set up.
                string debugString = "Det gick inte att starta CydemexServer-instansen '" + this.name + "'. " + ae.Message;
                CydemexEventLog.EventLogWriteError(debugString);
                ServiceManager.CydemexServerTrackingHandler?.Report(debugString);
            }
        }

        lock (serviceManagerActionLock)
        {
            // Set after the static lock is released, following every start attempt, including
            // those whose errors were logged and swallowed above.
            this.isStarted = true;
        }
    }

    /// <summary>
    /// Reads the whole file into a buffer sized from the stream length. FileMode.Open throws if the
    /// file is missing, so callers check for existence first or take the path from a directory
    /// listing.
    /// </summary>
    private byte[] GetFileContent(string fileName)
    {
        byte[] retval = null;
        using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
        {
            retval = new byte[fs.Length];
            fs.Read(retval, 0, retval.Length);
        }
        return retval;
    }

    private Assembly OnAssemblyResolve(object sender, ResolveEventArgs value)
    {
        AssemblyName targetName = new AssemblyName(value.Name);
        string FileToFind = targetName.Name + ".dll";
        string directoryStrings = "";
        // All hosts are searched, not only this one, so an assembly in any instance's directory
        // can satisfy a request in the current domain.
        foreach (ServerInstanceHost kvp in domains.Values)
        {
            directoryStrings = directoryStrings + kvp.settings.BaseDirectory + ";";
            DirectoryInfo dirInfo = new DirectoryInfo(kvp.settings.BaseDirectory);
            FileInfo[] files = dirInfo.GetFiles();
            FileInfo FileToHandle = Array.Find<FileInfo>(files, delegate(FileInfo suspect) { return string.Equals(suspect.Name, FileToFind, StringComparison.InvariantCultureIgnoreCase); });
            if (FileToHandle != null)
            {
                // The file is loaded into the current domain from its bytes before its full name
                // is compared. A copy with a different version is still loaded, and the search
                // moves on to the next directory.
                Assembly suspectAssembly = Assembly.Load(GetFileContent(FileToHandle.FullName));
                if (string.Equals(value.Name, suspectAssembly.FullName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return suspectAssembly;
                }
            }
        }
        // Logged as information only. Returning null leaves the runtime to report the failed load.
        string debugString = "Hittade ej filen " + FileToFind + " i någon av katalogerna " + directoryStrings + " med versionsinnehållet " + value.Name;
        CydemexEventLog.EventLogWriteInformation(debugString);
        ServiceManager.CydemexServerTrackingHandler?.Report(debugString);
        return null;
    }


    /// <summary>
    /// Reaches the hosted objects by creating each activation type again in the domain. Stop is
    /// therefore called on a new object of the type, not on the one StartRemoting was called on.
    /// </summary>
    private void PrivateStop()
    {
        lock (cleanupSyncObject)
        {
            try
            {
                if (this.localDomain != null)
                {
                    ISupportsCydemexServerTracking supportsCydemexServerTracking = null;
                    foreach (ActivationRecord item in this.activationRecords)
                    {
                        try
                        {
                            object value = this.localDomain.CreateInstanceAndUnwrap(item.ActivatedAssembly.Name, item.ActivatedType.FullName);
                            try
                            {
                                // Tracking is started on this new object so that its stop can be
                                // reported, and it is stopped again below.
                                if (ServiceManager.CydemexServerTrackingHandler != null)
                                {
                                    supportsCydemexServerTracking = value as ISupportsCydemexServerTracking;
                                    if (supportsCydemexServerTracking != null)
                                    {
                                        supportsCydemexServerTracking.StartTracking(ServiceManager.CydemexServerTrackingHandler);
                                    }
                                }
                            }
                            catch
                            {
                            }
                            IConfigureRemoting config = value as IConfigureRemoting;
                            if (config != null)
                            {
                                try
                                {
                                    config.Stop();
                                    // The stop message is logged only when the object supports
                                    // tracking. Failures to stop are always logged.
                                    if (supportsCydemexServerTracking != null)
                                    {
                                        string debugString = "CydemexServer-instansen '" + this.name + ":" + this.dedicatedServerPort.ToString() + "' har stoppats.";
                                        CydemexEventLog.EventLogWriteInformation(debugString);
                                        ServiceManager.CydemexServerTrackingHandler?.Report(debugString);
                                    }
                                }
                                catch (Exception ae)
                                {
                                    string debugString = "CydemexServer-instansen '" + this.name + "' kunde inte stoppas. " + ae.Message;
                                    CydemexEventLog.EventLogWriteError(debugString);
                                    ServiceManager.CydemexServerTrackingHandler?.Report(debugString);
                                }
                            }
                            // Failures in StopTracking are ignored.
                            try
                            {
                                if (supportsCydemexServerTracking != null)
                                {
                                    supportsCydemexServerTracking.StopTracking();
                                }
                            }
                            catch
                            {
                            }
                        }
                        catch (Exception ae)
                        {
                            string debugString = "Det gick inte att aktivera objektet '" + item.ActivatedType.FullName + "'. " + ae.Message;
                            CydemexEventLog.EventLogWriteError(debugString);
                            ServiceManager.CydemexServerTrackingHandler?.Report(debugString);
                        }
                    }
                    // The handlers are released while the domain is still loaded.
                    // Unloading discards every assembly loaded for this instance; the domain
                    // reference is cleared afterwards so a later start creates a new one.
                    AppDomainExceptionLogger.ReleaseErrorHandlers(this.localDomain);
                    AppDomain.Unload(localDomain);
                    this.localDomain = null;
                    this.activationRecords = null;
                    // The constructor is the only place that subscribes the resolver. After a
                    // stop, later starts of this host run without it.
                    if (this.assemblyResolver != null)
                    {
                        AppDomain.CurrentDomain.AssemblyResolve -= this.assemblyResolver;
                        this.assemblyResolver = null;
                    }
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The first call for a name builds the host. Later calls return that host and ignore the guid,
    /// settings, port and autoStart passed in. Names are compared case-sensitively, so "A" and "a"
    /// are separate hosts.
    /// </summary>
    public static ServerInstanceHost GetOrCreate(Guid guid, string name, TalroZaServicesSettings.VersionSettings settings, int dedicatedPort, bool autoStart)
    {
        if (!domains.ContainsKey(name))
        {
            domains.Add(name, new ServerInstanceHost(guid, name, settings, dedicatedPort, autoStart));
        }
        return domains[name];
    }

    private ServerInstanceHost(Guid guid, string name, TalroZaServicesSettings.VersionSettings settings, int dedicatedPort, bool autoStart)
    {
        this.guid = guid;
        this.name = name;
        this.settings = settings;
        this.dedicatedServerPort = dedicatedPort;
        this.autostart = autoStart;
        assemblyResolver = new ResolveEventHandler(this.OnAssemblyResolve);
        // The resolver stays subscribed on the current domain until a stop removes it.
        AppDomain.CurrentDomain.AssemblyResolve += assemblyResolver;
        instanceAssemblies = RetrieveInstanceAssemblies();
    }

    private IEnumerable<AssemblyEntry> RetrieveInstanceAssemblies()
    {
        // Six fixed entries. Their order is the order in which PrivateStart loads them.
        AssemblyEntry[] retVal = new AssemblyEntry[]{
            new AssemblyEntry("Cydemex.TalroZa.Server.CydemexServer.dll", "Cydemex.TalroZa.Server.CydemexServer.pdb"),
            new AssemblyEntry("Cydemex.TalroZa.Server.Configuration.dll", "Cydemex.TalroZa.Server.Configuration.pdb"),
            new AssemblyEntry("Cydemex.TalroZa.Utdata.Core.dll", "Cydemex.TalroZa.Utdata.Core.pdb"),
            new AssemblyEntry("Cydemex.TalroZa.Utdata.Core.Interface.dll", "Cydemex.TalroZa.Utdata.Core.pdb"),
            new AssemblyEntry("Cydemex.TalroZa.Server.Utdata.dll", "Cydemex.TalroZa.Server.Utdata.pdb"),
            new AssemblyEntry("Cydemex.TalroZa.Tidterminal.TidterminalServer.dll", "Cydemex.TalroZa.Tidterminal.TidterminalServer.pdb")
        };
        return retVal;
    }

    class AssemblyEntry
    {
        private string nameOfAssembly = string.Empty;
        private string nameOfPdb = string.Empty;

        public AssemblyEntry(string assemblyName, string pdbName)
        {
            this.nameOfAssembly = assemblyName;
            this.nameOfPdb = pdbName;
        }

        public string NameOfAssembly
        {
            get { return this.nameOfAssembly; }
        }

        public string NameOfPdb
        {
            get { return this.nameOfPdb; }
        }
    }

    /// <summary>
    /// Builds the result with this machine's name and a default remoting configuration marked not
    /// running. It stays that way when no domain is loaded.
    /// </summary>
    public InstanceConnectionInfo GetConnectionInfo()
    {
        lock (cleanupSyncObject)
        {
            InstanceConnectionInfo retval = new InstanceConnectionInfo(this.guid, this.name, this.settings, this.dedicatedServerPort, Environment.MachineName);
            if (this.localDomain != null)
            {
                foreach (ActivationRecord item in this.activationRecords)
                {
                    try
                    {
                        object instance = this.localDomain.CreateInstanceAndUnwrap(item.ActivatedAssembly.Name, item.ActivatedType.FullName);
                        IConfigureRemoting config = instance as IConfigureRemoting;
                        if (config != null)
                        {
                            InstanceRemotingConfigurationInfo remotingInfo = config.GetInstanceRemotingConfigurationInfo();
                            // The first record that returns non-null remoting info supplies the
                            // configuration and marks the result running, and later records are
                            // not queried. Exceptions from each record are ignored, so if every
                            // object fails the instance is reported as not running.
                            if (remotingInfo != null)
                            {
                                retval.RemotingConfigurationInfo = remotingInfo;
                                retval.IsRunning = true;
                                break;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return retval;
        }
    }

    public void Start()
    {
        this.PrivateStart();
    }

    public SchedulerInfo StartSchedulers(Guid[] AlreadyScheduledConnectionGuids)
    {
        return this.PrivateStartSchedulers(AlreadyScheduledConnectionGuids);
    }

    /// <summary>
    /// Must follow a successful Start. Before that, and after a stop, activationRecords is null and
    /// the loop throws. No lock is taken here.
    /// </summary>
    private SchedulerInfo PrivateStartSchedulers(Guid[] AlreadyScheduledConnectionGuids)
    {
        foreach (ActivationRecord item in this.activationRecords)
        {
            object value = this.localDomain.CreateInstanceAndUnwrap(item.ActivatedAssembly.Name, item.ActivatedType.FullName);
            if (value is IConfigureRemoting)
            {
                IConfigureRemoting config = (IConfigureRemoting)value;
                if (config.SupportsScheduling)
                {
                    //Tell instance to start its schedulers and reference the instances current schedulers to this classes SchedulerInfo instance
                    this.schedulerInfo = config.StartSchedulers(AlreadyScheduledConnectionGuids);
                }
            }
        }
        return this.schedulerInfo;
    }

    /// <summary>
    /// Returns the already started thread so the caller can Join it. The stop runs under the static
    /// lock, so it waits for any start or stop in progress on any host.
    /// </summary>
    public Thread StopInBackground()
    {
        Thread thread = new Thread(new ThreadStart(this.PrivateStop));
        thread.Start();
        return thread;
    }
    #endregion
}
