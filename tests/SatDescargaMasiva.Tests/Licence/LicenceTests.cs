/*
 * Tests ILicenseService and LicenseStore as AddSatDescargaMasiva registers them, with the licence
 * server URL and the application-data folder pointed at test values through environment variables.
 * Each test builds a new service provider after setting SATDM_LICENSE_URL. It then checks that
 * failed activations leave no file in the temporary config folder. Environment variables are
 * shared by the whole process, so the class runs in its own collection with parallel runs turned
 * off, and Dispose restores the variables and deletes the folder.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Infrastructure;
using SatDescargaMasiva.Infrastructure.Security;
using Xunit;

namespace SatDescargaMasiva.Tests.Licence;

[CollectionDefinition(nameof(LicenceTests), DisableParallelization = true)]
public class LicenceCollection { }

/// <summary>
/// Runs alone: it points SATDM_LICENSE_URL and the application-data folder (XDG_CONFIG_HOME) at
/// its own values for the whole process, and puts them back afterwards.
/// </summary>
[Collection(nameof(LicenceTests))]
public class LicenceTests : IDisposable
{
    private readonly string? _oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? _oldUrl = Environment.GetEnvironmentVariable("SATDM_LICENSE_URL");
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temp folder as
    /// XDG_CONFIG_HOME.
    /// </summary>
    private readonly string _configHome = Directory.CreateTempSubdirectory("satdm-licence-").FullName;

    public LicenceTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
        Environment.SetEnvironmentVariable("SATDM_LICENSE_URL", _oldUrl);
        Directory.Delete(_configHome, true);
    }

    private static (ILicenseService Service, LicenseStore Store) Resolve(string? licenseUrl)
    {
        Environment.SetEnvironmentVariable("SATDM_LICENSE_URL", licenseUrl);
        // The provider is built after the variable is set, so the services resolved from it see
        // this URL.
        var provider = new ServiceCollection().AddSatDescargaMasiva().BuildServiceProvider();
        return (provider.GetRequiredService<ILicenseService>(), provider.GetRequiredService<LicenseStore>());
    }

    /// <summary>
    /// Nothing counts as stored only when no licence loads and the config folder is still empty.
    /// </summary>
    private bool NothingStored(LicenseStore store) =>
        store.LoadLicense() is null && !Directory.EnumerateFileSystemEntries(_configHome).Any();

    [Fact]
    public async Task RefusingServer_RefusesDemoSerialAndRecovery_AndNothingIsStored()
    {
        await using var server = RefusingLicenseServer.Create(0);
        await server.StartAsync();
        // The URL is taken from the server after it has started.
        var (service, store) = Resolve(server.Urls.First());
        var machineId = store.GetMachineId();

        // Demo, serial and recovery are each refused, and none of them writes anything.
        Assert.False((await service.ActivateDemoAsync(machineId)).Success);
        Assert.False((await service.ActivateSerialAsync("ABCD-1234", "", machineId)).Success);
        Assert.False((await service.TryRecoverDemoAsync(machineId)).HasLicense);
        Assert.True(NothingStored(store));
    }

    [Theory]
    [InlineData(true, typeof(HttpRequestException))]
    [InlineData(false, typeof(InvalidOperationException))]
    public async Task NoServer_CallFails_AndNothingIsStored(bool urlSet, Type expected)
    {
        // With a URL to a closed port the HTTP call fails. With no URL set, the service throws
        // InvalidOperationException.
        var (service, store) = Resolve(urlSet ? $"http://127.0.0.1:{ClosedPort()}" : null);

        await Assert.ThrowsAsync(expected, () => service.ActivateDemoAsync(store.GetMachineId()));
        Assert.True(NothingStored(store));
    }

    [Fact]
    public void Store_ReadsBackWhatItSaved_ButNotAHandWrittenFile()
    {
        var store = new LicenseStore();
        store.SaveLicense(new LicenseData { Serial = "S1", LicenseType = "multi", Expires = DateTime.UtcNow.AddDays(9) });
        Assert.Equal("multi", store.LoadLicense()?.LicenseType);

        // A plain JSON file written by hand at the store's license.dat path does not load, even
        // though its fields look valid.
        File.WriteAllText(Path.Combine(_configHome, "SatDescargaMasiva", "license.dat"),
            """{"Serial":"S1","LicenseType":"multi","Expires":"2099-01-01T00:00:00Z"}""");
        Assert.Null(store.LoadLicense());
    }

    private static int ClosedPort()
    {
        // Binds to port 0 to get a free port from the system, then stops listening so that nothing
        // answers on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
