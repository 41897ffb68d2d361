/*
 * Exercises a remote ColdfusionBackendServer against a stub ColdFusion folder and a registry
 * redirected beside the test binaries. The static constructor prepares shared state once, and the
 * instance constructor restores the registry key before every test, since one test deletes it.
 */
using System;
using System.IO;
using System.Runtime.Remoting;
using Microsoft.Win32;
using MinonexBackendLib;
using Minonex.Services.Coldfusion.Backend;
using Xunit;

public class ColdfusionBackendTests
{
    const string Key = @"SOFTWARE\Macromedia\Install Data\ColdFusion MX";
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/coldfusion"));
    static readonly string Records = Path.Combine(Root, "connectors");
    static readonly ColdfusionRemotingInterface Server;

    static ColdfusionBackendTests()
    {
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry"));
        // Clears connector records left by earlier runs, so the install test's emptiness check
        // depends only on its own calls.
        File.Delete(Records);
        RemotingConfiguration.Configure(typeof(ColdfusionBackendServer).Assembly.Location + ".config", false);
        Server = (ColdfusionRemotingInterface)Activator.GetObject(typeof(ColdfusionRemotingInterface), "tcp://localhost:9135/ColdfusionBackendServer");
    }

    public ColdfusionBackendTests()
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
            key.SetValue("CFMXRoot", Root);
    }

    [Fact]
    public void InstallRecordsTheQuotedSiteWithThisHostAndUninstallRemovesIt()
    {
        // The quote and backslash in this name are absent from the expected record, so the server
        // strips them.
        Server.InstallColdfusion("a\"b\\");
        // Each record is tab-separated: site name, this host's IPv4 address, then the mapped
        // extensions.
        Assert.Contains("ab\t" + new MinonexServiceBackend().GetServerIPAddress() + "\t.cfm,.cfc,.cfml,.jsp,.jws", File.ReadAllLines(Records));

        Server.UninstallColdfusion("ab");
        Assert.Empty(File.ReadAllLines(Records));
    }

    [Fact]
    public void UninstallOfASiteWithoutConnectorFailsWithWhatTheToolWrote()
    {
        Exception e = Assert.Throws<Exception>(() => Server.UninstallColdfusion("nosuchsite"));
        Assert.Contains("stderr: site nosuchsite has no connector", e.Message);
    }

    [Fact]
    public void IsColdfusionInstalledThrowsWhenTheRegistryKeyIsMissing()
    {
        // The instance constructor recreates this key before the next test.
        Registry.LocalMachine.DeleteSubKeyTree(Key);
        Exception e = Assert.Throws<Exception>(() => Server.IsColdfusionInstalled());
        Assert.StartsWith("Registry key for coldfusion is missing", e.Message);
    }
}
