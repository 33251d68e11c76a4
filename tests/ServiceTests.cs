/*
 * ServiceFixture is shared by all tests in ServiceTests. Its constructor registers a client
 * channel and calls Start, which writes both config files, launches the process and waits until
 * the instance ports answer; Dispose stops the service once the class is done. Tests reach the
 * service through proxies from Connect. Those that stop it call Start again, which rewrites both
 * files and so drops changes made by earlier tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using Cydemex.TalroZa.Server.Configuration.CydemexServerSettings;
using Cydemex.TalroZa.Server.GallaLin;
using Xunit;

/// <summary>
/// Runs TalroZaServices.exe with the stand-in instance on 127.0.0.1 and calls it over TCP as an
/// administration client does.
/// </summary>
public class ServiceFixture : IDisposable
{
    /// <summary>
    /// Must match ServiceTcpPort in the file written by Start and the port in Connect's URL.
    /// </summary>
    public const int ServicePort = 9890;
    /// <summary>
    /// Fixed so tests can address the Alfa version and its instance; Beta gets a fresh guid on each
    /// Start.
    /// </summary>
    public static readonly Guid Alfa = new Guid("11111111-1111-4111-8111-111111111111");
    public static readonly string Directory = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Resolved from the test output directory, and used as BaseDirectory by every version that
    /// Version writes.
    /// </summary>
    private static readonly string StubDirectory = Path.GetFullPath(Path.Combine(Directory, "../../../../stubs/CydemexServer/bin"));
    private Process service;

    public ServiceFixture()
    {
        ChannelServices.RegisterChannel(new TcpClientChannel(), false);
        this.Start();
    }

    public static string Version(Guid guid, string name, int port)
    {
        // Returns one VersionSettings XML element bound to loopback. For example, Version(Alfa,
        // "Alfa", 9891) gives port 9891 with StubDirectory as its base directory.
        return "<VersionSettings><Guid>" + guid + "</Guid><Name>" + name + "</Name><TcpPort>" + port + "</TcpPort><BaseDirectory>"
            + StubDirectory + "</BaseDirectory><BindToIP>127.0.0.1</BindToIP></VersionSettings>";
    }

    public void Start()
    {
        // Written before the process starts so the service reads them at startup; Beta listens on
        // 10891 beside Alfa on 9891.
        File.WriteAllText(Path.Combine(Directory, "TalroZaService.config"), "<TalroZaServicesSettings><VersionSettingsList>"
            + Version(Alfa, "Alfa", 9891) + Version(Guid.NewGuid(), "Beta", 10891)
            + "</VersionSettingsList><ServiceTcpPort>9890</ServiceTcpPort><ServiceBindToIP>127.0.0.1</ServiceBindToIP></TalroZaServicesSettings>");
        // One customer with one connection that names Alfa as its version.
        File.WriteAllText(Path.Combine(Directory, "CydemexServer.config"), "<CydemexServerConnectionManager><Customers><CustomerSettings>"
            + "<Guid>" + Guid.NewGuid() + "</Guid><Name>Kund</Name><Connections><ConnectionSettings><Guid>" + Guid.NewGuid()
            + "</Guid><Name>Anslutning</Name><CydemexServerVersionName>Alfa</CydemexServerVersionName></ConnectionSettings>"
            + "</Connections></CustomerSettings></Customers></CydemexServerConnectionManager>");
        this.service = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Directory, "TalroZaServices.exe") + "\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
        });
        // The service counts as ready only once both instance ports accept connections.
        WaitUntil(() => PortAnswers(9891) && PortAnswers(10891));
    }

    /// <summary>
    /// Presses Enter, as a person stops the service.
    /// </summary>
    public void Stop()
    {
        // The empty line ends Console.ReadLine in Program.Main, which then shuts the service down.
        this.service.StandardInput.WriteLine();
        Assert.True(this.service.WaitForExit(30000));
    }

    public void Dispose()
    {
        this.Stop();
    }

    public static ServiceConnector Connect()
    {
        return (ServiceConnector)Activator.GetObject(typeof(ServiceConnector), "tcp://127.0.0.1:9890/" + typeof(ServiceConnector).FullName);
    }

    public static bool PortAnswers(int port)
    {
        try
        {
            using (TcpClient client = new TcpClient())
            {
                client.Connect("127.0.0.1", port);
                return true;
            }
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public static void WaitUntil(Func<bool> condition)
    {
        // Polls up to 300 times at 100 ms, about 30 seconds, and stops early once the condition
        // holds. The final assert checks once more, so a timeout fails the test.
        for (int i = 0; i < 300 && !condition(); i++)
        {
            Thread.Sleep(100);
        }
        Assert.True(condition());
    }
}

public class ServiceTests : IClassFixture<ServiceFixture>
{
    private readonly ServiceFixture fixture;
    /// <summary>
    /// xUnit makes a new ServiceTests object for each test, so every test gets fresh proxies. The
    /// fixture, and with it the running service, already exists when these initializers run.
    /// </summary>
    private readonly IServiceManager manager = ServiceFixture.Connect().GetServiceManager();
    private readonly IServiceCrudOperations crud = ServiceFixture.Connect().GetServiceCrudOperatorManager();

    public ServiceTests(ServiceFixture fixture)
    {
        this.fixture = fixture;
    }

    [Fact]
    public void ServiceRunsItsInstancesUntilShutDown()
    {
        Assert.True(ServiceFixture.Connect().IsAlive());
        Assert.All(this.manager.GetInstances(), instance => Assert.True(instance.IsRunning));
        Assert.Contains("Beta", this.manager.GetVersions().Select(v => v.Name));
        Assert.Equal("9890", this.manager.ServiceServerPort);

        // Stopping ends both instances as well. Start then brings the service back so later tests
        // still find it running.
        this.fixture.Stop();
        Assert.False(ServiceFixture.PortAnswers(9891));
        Assert.False(ServiceFixture.PortAnswers(10891));
        this.fixture.Start();
    }

    [Fact]
    public void StoppedInstanceStartsAgain()
    {
        // Two rounds show that an instance stopped and started once can be stopped and started
        // again.
        for (int i = 0; i < 2; i++)
        {
            this.manager.StopInstance(ServiceFixture.Alfa);
            Assert.False(ServiceFixture.PortAnswers(9891));
            this.manager.StartInstance(ServiceFixture.Alfa);
            Assert.True(ServiceFixture.PortAnswers(9891));
            Assert.True(this.manager.GetInstances().Single(instance => instance.Guid == ServiceFixture.Alfa).IsRunning);
        }
    }

    [Fact]
    public void InstancesAreListedByPortNumber()
    {
        int[] ports = this.manager.GetInstances().Select(instance => instance.Port).ToArray();
        Assert.Equal(ports.OrderBy(port => port), ports);
        // Alfa's 9891 sorts before Beta's 10891 as numbers, though not as text.
        Assert.True(Array.IndexOf(ports, 9891) < Array.IndexOf(ports, 10891));
    }

    [Fact]
    public void LoadInstancesPicksUpVersionAddedByHand()
    {
        Guid delta = Guid.NewGuid();
        string path = Path.Combine(ServiceFixture.Directory, "TalroZaService.config");
        // Adds Delta on port 12891 to the file while the service runs, without going through the
        // crud operations.
        File.WriteAllText(path, File.ReadAllText(path).Replace("</VersionSettingsList>", ServiceFixture.Version(delta, "Delta", 12891) + "</VersionSettingsList>"));
        // GetVersions shows Delta only after the service has read the edited file, so the test
        // polls before calling LoadInstances.
        ServiceFixture.WaitUntil(() => this.manager.GetVersions().Any(v => v.Guid == delta));

        this.manager.LoadInstances();
        Assert.Contains(delta, this.manager.GetInstances().Select(instance => instance.Guid));
        this.manager.StartInstance(delta);
        Assert.True(ServiceFixture.PortAnswers(12891));
    }

    [Fact]
    public void VersionsAreAddedReadDeletedAndSaved()
    {
        var version = this.crud.CreateVersion();
        version.Name = "Gamma";
        this.crud.AddVersion(version);
        Assert.Equal("Gamma", this.crud.ReadVersion(version.Guid).Name);
        // Save writes the added version to TalroZaService.config, which is checked by its name
        // element.
        this.crud.Save();
        Assert.Contains("<Name>Gamma</Name>", File.ReadAllText(Path.Combine(ServiceFixture.Directory, "TalroZaService.config")));

        this.crud.DeleteVersion(version.Guid);
        Assert.Null(this.crud.ReadVersion(version.Guid));
        this.crud.Save();
        Assert.DoesNotContain("<Name>Gamma</Name>", File.ReadAllText(Path.Combine(ServiceFixture.Directory, "TalroZaService.config")));
    }

    [Fact]
    public void CustomersConnectionsUsersAndManagementAreChangedAndSaved()
    {
        var customer = this.crud.CreateCustomer();
        this.crud.AddCustomer(customer);
        // The settings objects are Serializable and reach the client as copies, so a change made
        // here counts only after the matching Update call sends it back.
        customer.Name = "Ny kund";
        this.crud.UpdateCustomer(customer);
        var connection = this.crud.CreateConnection(customer.Guid);
        this.crud.AddConnection(connection, customer.Guid);
        connection.Name = "Ny anslutning";
        this.crud.UpdateConnection(connection);
        var user = this.crud.CreateUser(connection.Guid);
        this.crud.AddUser(user, connection.Guid);
        user.Name = "Ny användare";
        this.crud.UpdateUser(user);
        this.crud.UpdateManagement(this.crud.ReadManagement());
        Assert.Equal("Ny kund", this.crud.ReadCustomer(customer.Guid).Name);
        Assert.Equal("Ny anslutning", this.crud.ReadConnection(connection.Guid).Name);
        Assert.Equal("Ny användare", this.crud.ReadUser(user.Guid).Name);
        this.crud.Save();
        Assert.Contains("Ny användare", File.ReadAllText(Path.Combine(ServiceFixture.Directory, "CydemexServer.config")));
        // Also checks, through a separate ConfigurationManager proxy, that the new customer is in
        // the service's customer list.
        Assert.Contains(customer.Guid, ServiceFixture.Connect().GetConfigurationManager().CydemexServerConnectionManager.GetCustomerSettingsList().Select(c => c.Guid));

        // Deleted from the inside out: the user, then the connection, then the customer.
        this.crud.DeleteUser(user.Guid);
        this.crud.DeleteConnection(connection.Guid);
        this.crud.DeleteCustomer(customer.Guid);
        Assert.Null(this.crud.ReadUser(user.Guid));
        Assert.Null(this.crud.ReadConnection(connection.Guid));
        Assert.Null(this.crud.ReadCustomer(customer.Guid));
        this.crud.Save();
        Assert.DoesNotContain("Ny kund", File.ReadAllText(Path.Combine(ServiceFixture.Directory, "CydemexServer.config")));
    }

    [Fact]
    public void SettingsChangesThatBreakTheRulesAreRefused()
    {
        var version = this.crud.CreateVersion();
        version.Name = "Alfa";
        Assert.Throws<ManagementException>(() => this.crud.AddVersion(version));
        // Assert.Throws passes only for exactly Exception, not for a subtype such as
        // ManagementException.
        Assert.Throws<Exception>(() => this.crud.UpdateVersion(this.crud.ReadVersion(ServiceFixture.Alfa)));
        // Alfa is still named as the version of the connection in CydemexServer.config.
        Assert.Throws<ManagementException>(() => this.crud.DeleteVersion(ServiceFixture.Alfa));
        Assert.Throws<ManagementException>(() => this.crud.DeleteVersion(Guid.NewGuid()));
        // AddConnection names a customer guid that does not exist, and UpdateUser on the next line
        // names a user that was never added.
        Assert.Throws<ManagementException>(() => this.crud.AddConnection(this.crud.CreateConnection(Guid.Empty), Guid.NewGuid()));
        Assert.Throws<ManagementException>(() => this.crud.UpdateUser(this.crud.CreateUser(Guid.Empty)));
    }

    [Fact]
    public void StartInstanceRefusesRunningAndUnknownInstances()
    {
        // Alfa is already running, and a fresh guid matches no instance.
        Assert.Throws<ManagementException>(() => this.manager.StartInstance(ServiceFixture.Alfa));
        Assert.Throws<ManagementException>(() => this.manager.StartInstance(Guid.NewGuid()));
    }

    [Fact]
    public void SaveWritesNothingWhenNothingChanged()
    {
        this.crud.Save();
        string[] paths = { "TalroZaService.config", "CydemexServer.config" };
        DateTime past = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        foreach (string path in paths)
        {
            File.SetLastWriteTimeUtc(Path.Combine(ServiceFixture.Directory, path), past);
        }
        // The timestamps keep their set value only if this second Save, with nothing changed since
        // the first, leaves both files untouched.
        this.crud.Save();
        Assert.All(paths, path => Assert.Equal(past, File.GetLastWriteTimeUtc(Path.Combine(ServiceFixture.Directory, path))));
    }

    [Fact]
    public void PersistentInstanceManagerNeedsConnectionDetailsFirst()
    {
        // Runs in the test process, not the service, and expects no earlier code here to have
        // given connection details. Until they are given, Instance without arguments must throw
        // exactly Exception.
        Assert.Throws<Exception>(() => PersistentInstanceManager.Instance());
        Assert.False(PersistentInstanceManager.UseAdministrationDatabase);
        var instance = PersistentInstanceManager.Instance("localhost", "TalroZa", "user", "password");
        Assert.Same(instance, PersistentInstanceManager.Instance());
        Assert.True(PersistentInstanceManager.UseAdministrationDatabase);
    }
}
