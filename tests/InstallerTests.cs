/*
 * Runs install and uninstall jobs through Program.Main, then reads the text files that the
 * commands found on PATH leave under a per-test state folder to check registry values, services,
 * drivers, adapters and the command log. The static constructor puts stubs/ first on PATH once,
 * and each instance points STUB_STATE at its own random temp folder, so no test sees another's
 * files.
 */
using System;
using System.IO;
using Xunit;

/// <summary>
/// Runs each job through the example host, with stubs/ on PATH and as the target folder, and a fresh state folder
/// for the stand-ins. One class, so that the tests that change PATH and STUB_STATE do not run in parallel.
/// </summary>
public class InstallerTests{
    /// <summary>
    /// Climbs four levels up from the test output folder; the trailing slash lets Stubs +
    /// @"bin\..." form a path directly.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/"));
    readonly string state = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    static InstallerTests(){
        // Prepending with ':' makes these commands win over any with the same name further along
        // PATH.
        Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public InstallerTests(){
        Environment.SetEnvironmentVariable("STUB_STATE", state);
    }

    string[] Lines(string name){
        var path = Path.Combine(state, name);
        // A file never written reads as no lines, so Assert.Empty and Assert.Single also hold when
        // nothing was recorded.
        return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
    }

    [Fact]
    public void InstallSetsPathAndAddsServiceDriverAndAdapter(){
        Assert.Equal(0, Program.Main(new[]{ "install", Stubs }));
        Assert.Equal(new[]{ Stubs }, Lines("reg/HKEY_LOCAL_MACHINE/Software/OpenVPN/(Default)"));
        Assert.Equal(new[]{ "binPath=" + Stubs + @"bin\openvpnserv2.exe", "start=auto" }, Lines("services/OpenVPNService"));
        Assert.True(File.Exists(Path.Combine(state, "running/OpenVPNService")));
        Assert.Equal(new[]{ Stubs + @"bin\OemVista.inf" }, Lines("drivers"));
        Assert.Single(Lines("adapters"));
        // Installing again into another folder must replace the default value, not add a second
        // line.
        Program.Main(new[]{ "install", state + @"\" });
        Assert.Equal(new[]{ state + @"\" }, Lines("reg/HKEY_LOCAL_MACHINE/Software/OpenVPN/(Default)"));
    }

    [Fact]
    public void InstallAgainAddsNoSecondDriverOrAdapter(){
        Program.Main(new[]{ "install", Stubs });
        Assert.Equal(0, Program.Main(new[]{ "install", Stubs }));
        Assert.Single(Lines("drivers"));
        Assert.Single(Lines("adapters"));
    }

    [Fact]
    public void UninstallKillsThenStopsThenDeletesTheService(){
        Program.Main(new[]{ "install", Stubs });
        Assert.Equal(0, Program.Main(new[]{ "uninstall", Stubs }));
        var log = Lines("log");
        // IndexOf returns -1 when absent, so kill >= 0 first proves taskkill ran before its order
        // is compared.
        int kill = Array.IndexOf(log, "taskkill /IM openvpn-by.exe /F");
        Assert.True(kill >= 0 && kill < Array.IndexOf(log, "sc stop OpenVPNService"));
        Assert.True(Array.IndexOf(log, "sc stop OpenVPNService") < Array.IndexOf(log, "sc delete OpenVPNService"));
        Assert.Empty(Lines("services/OpenVPNService"));
    }

    [Fact]
    public void FailedCommitRollsTheServiceBack(){
        var dir = Directory.CreateDirectory(Path.Combine(state, "empty")).FullName + "/";
        // The target folder is empty, so install must return 1, and the log must show the service
        // created and then deleted.
        Assert.Equal(1, Program.Main(new[]{ "install", dir }));
        Assert.Contains("sc create OpenVPNService binPath=" + dir + @"bin\openvpnserv2.exe start= auto", Lines("log"));
        Assert.Contains("sc delete OpenVPNService", Lines("log"));
        Assert.Empty(Lines("services/OpenVPNService"));
    }
}
