/*
 * Runs an installer class from the command line and maps the outcome to an exit code: 2 for bad
 * arguments, 1 for any exception, 0 otherwise.
 */
using System;
using System.Collections;
using System.Configuration.Install;

/// <summary>
/// Does the setup host's part: gives the installer its target folder, then installs (rolling back on failure)
/// or uninstalls.
/// </summary>
public static class Program{
    public static int Main(string[] args){
        if (args.Length != 2 || (args[0] != "install" && args[0] != "uninstall")){
            Console.Error.WriteLine("usage: example.exe install|uninstall TARGETDIR/");
            return 2;
        }
        // The Context is created here so that its Parameters can hold the target folder before any
        // installer method reads it.
        var installer = new installOvpnService { Context = new InstallContext() };
        installer.Context.Parameters["targetdir"] = args[1];
        // One state dictionary is shared by Install, Commit and Rollback, so Rollback sees what
        // Install recorded.
        var state = new Hashtable();
        try{
            if (args[0] == "uninstall"){
                installer.Uninstall(null);
                return 0;
            }
            try{
                installer.Install(state);
                installer.Commit(state);
            }
            catch{
                installer.Rollback(state);
                // Rethrowing lets the outer handler print the message and return 1.
                throw;
            }
            return 0;
        }
        catch (Exception e){
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}
