/*
 * Registers a Windows installer custom action that configures a VPN client after its files are
 * copied. On commit it sets a machine-wide environment variable to the bundled OpenSSL config and
 * stores the install folder as a registry default value. It then creates and starts a Windows
 * service, and adds the TAP driver and an adapter only when tapctl lists none. Uninstall, which
 * rollback also runs, kills the client process, stops and deletes the service, and removes the
 * variable. Each step runs a command-line tool and waits for it to exit, so the steps run strictly
 * in order.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Text.RegularExpressions;

[RunInstaller(true)]
public class installOvpnService : Installer{
    /// <summary>
    /// Commit sets this machine-scope environment variable and Uninstall removes it, both under
    /// this one name.
    /// </summary>
    private static string beltSslEnv = "BELT_OPENSSL_CONF";

    public override void Install(IDictionary stateSaver){
        base.Install(stateSaver);
    }

    public override void Commit(IDictionary savedState){
        base.Commit(savedState);
        // targetdir is joined directly to relative paths here and in every helper, so it must end
        // in a backslash: "C:\VPN\" gives "C:\VPN\ssl\openssl.cnf".
        var targetDir = Context.Parameters["targetdir"];
        var sslLoc = targetDir + @"ssl\openssl.cnf";
        Environment.SetEnvironmentVariable(beltSslEnv, sslLoc, EnvironmentVariableTarget.Machine);
        
        SetDefaultPath(targetDir);
        InstallService(targetDir);
        // If tapctl lists any adapter, both driver install and adapter creation are skipped, so
        // reinstalling over an existing adapter adds no second one. Otherwise the driver is added
        // before the adapter is created.
        if (!IsTapPersist(targetDir))
        {
            InstallTapDriver(targetDir);
            CreateTapAdapter(targetDir);
        }
    }

    /// <summary>
    /// Rollback runs the full uninstall sequence and reads targetdir from the same context.
    /// </summary>
    public override void Rollback(IDictionary savedState){
        base.Rollback(savedState);
        Uninstall(savedState);
    }

    public override void Uninstall(IDictionary savedState){
        base.Uninstall(savedState);
        var targetDir = Context.Parameters["targetdir"];
        // The client process is force-killed before the service is stopped and deleted. Exit codes
        // are never checked, so uninstall goes on when no such process is running.
        ProcessStartInfo taskKillConfig = new ProcessStartInfo{
            FileName = "cmd.exe",
            Arguments = "/C taskkill /IM openvpn-by.exe /F",
            UseShellExecute = true,
            CreateNoWindow = true,
            Verb = "runas"
        };
        Process taskKillProcess = new Process { StartInfo = taskKillConfig };
        taskKillProcess.Start();
        taskKillProcess.WaitForExit();
        RemoveService(targetDir, "OpenVPNService");
        // A null value deletes the variable from machine scope.
        Environment.SetEnvironmentVariable(beltSslEnv, null, EnvironmentVariableTarget.Machine);
    }

    private void InstallService(string CurrentPath)
    {
        // sc needs the space after "start=". The && runs sc start only when sc create succeeds, so
        // a service that already exists is not started here.
        ProcessStartInfo installServiceConfig = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/C sc create OpenVPNService binPath=\"" + CurrentPath + @"bin\openvpnserv2.exe" + "\" start= auto" + " && sc start OpenVPNService",
            UseShellExecute = true,
            CreateNoWindow = true,
            Verb = "runas"
        };
        Process installServiceProcess = new Process { StartInfo = installServiceConfig };
        installServiceProcess.Start();
        installServiceProcess.WaitForExit();
    }

    private void RemoveService(string CurrentPath, string ServiceName)
    {
        // The stop command is waited on before the delete command starts.
        ProcessStartInfo serviceStop = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/C sc stop " + ServiceName,
            UseShellExecute = true,
            CreateNoWindow = true,
            Verb = "runas"
        };
        ProcessStartInfo serviceDelete = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/C sc delete " + ServiceName,
            UseShellExecute = true,
            Verb = "runas"
        };

        Process procServiceStop = new Process { StartInfo = serviceStop };
        procServiceStop.Start();
        procServiceStop.WaitForExit();

        Process procServiceDelete = new Process { StartInfo = serviceDelete };
        procServiceDelete.Start();
        procServiceDelete.WaitForExit();
    }

    /// <summary>
    /// Writes the install folder as the key's unnamed default value. For example, "C:\VPN\" is
    /// passed as "C:\VPN\\" inside the quotes.
    /// </summary>
    private void SetDefaultPath(string CurrentPath)
    {
        // Trailing backslashes are doubled, so that the last one does not escape the closing quote.
        ProcessStartInfo setPathConfig = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/C reg add \"HKEY_LOCAL_MACHINE\\Software\\OpenVPN\" /ve /d \"" + Regex.Replace(CurrentPath, @"\\+$", "$0$0") + "\" /f",
            UseShellExecute = true,
            CreateNoWindow = true,
            Verb = "runas"
        };
        Process setPathProcess = new Process { StartInfo = setPathConfig };
        setPathProcess.Start();
        setPathProcess.WaitForExit();
    }

    private void InstallTapDriver(string CurrentPath)
    {
        // pnputil adds the INF from the bin folder, and /install installs it on matching devices.
        ProcessStartInfo installTapDriverConfig = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/C pnputil /add-driver \"" + CurrentPath + @"bin\OemVista.inf" + "\" /install",
            UseShellExecute = true,
            CreateNoWindow = true,
            Verb = "runas"
        };
        Process installTapDriverProcess = new Process { StartInfo = installTapDriverConfig };
        installTapDriverProcess.Start();
        installTapDriverProcess.WaitForExit();
    }

    private void CreateTapAdapter(string CurrentPath)
    {
        // tapctl is started directly rather than through cmd, and "create" adds one adapter.
        ProcessStartInfo createAdapterConfig = new ProcessStartInfo
        {
            FileName = CurrentPath + @"bin\tapctl.exe",
            Arguments = "create",
            UseShellExecute = true,
            CreateNoWindow = true,
            Verb = "runas"
        };
        Process createAdapterProcess = new Process { StartInfo = createAdapterConfig };
        createAdapterProcess.Start();
        createAdapterProcess.WaitForExit();
    }

    /// <summary>
    /// Any non-whitespace output from "tapctl list" counts as an existing adapter. The output is
    /// read only after the process has exited.
    /// </summary>
    private bool IsTapPersist(string CurrentPath)
    {
        ProcessStartInfo tapStatus = new ProcessStartInfo
        {
            FileName = CurrentPath + @"bin\tapctl.exe",
            Arguments = "list",
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            Verb = "runas"
        };
        Process statusProcess = new Process { StartInfo = tapStatus };
        statusProcess.Start();
        statusProcess.WaitForExit();
        return !string.IsNullOrWhiteSpace(statusProcess.StandardOutput.ReadToEnd());
    }
}
