/*
 * Runs CustomAction's phases against the real LocalMachine registry and a temporary folder, with
 * Context.Parameters filled the way the host program fills them. Each test gets a new folder that
 * holds a CallingCards subfolder. Dispose restores the working directory and deletes the registry
 * key and the folder, so tests do not see each other's state. Install, Rollback and Uninstall are
 * expected to throw "No Windows NT OS" here, and the tests then check the registry and folder
 * effects that are already in place.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Solredex.CC.Installer;
using Xunit;

public class CustomActionTests : IDisposable
{
    const string KeyPath = @"SOFTWARE\DALVELIN\CallingCards";
    /// <summary>
    /// The trailing "/" lets paths be built by plain concatenation, as in dir + "CallingCards". It
    /// also matches the trailing separator that the host's usage line shows for targetdir.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
    readonly string startDir = Environment.CurrentDirectory;

    public CustomActionTests()
    {
        Directory.CreateDirectory(dir + "CallingCards");
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = startDir;
        // Passing false means tests that never created the key still dispose without throwing.
        Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
        Directory.Delete(dir, true);
    }

    // Fills Context.Parameters as the host (example/Setup.cs) does.
    CustomAction Action()
    {
        CustomAction action = new CustomAction();
        action.Context = new InstallContext();
        action.Context.Parameters["targetdir"] = dir;
        action.Context.Parameters["commonfolder"] = dir;
        action.Context.Parameters["appdocpath"] = dir + "Docs";
        return action;
    }

    /// <summary>
    /// Returns null both when the key is absent and when the value is absent, so Assert.Null covers
    /// either case.
    /// </summary>
    static object Value(string name)
    {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath))
        {
            return key == null ? null : key.GetValue(name);
        }
    }

    [Fact]
    public void CommitStartsDesktopTipFromTargetDir()
    {
        File.WriteAllText(dir + "DesktopTip.exe", "#!/bin/sh\ntouch \"$(dirname \"$0\")/started\"\n");
        Process.Start("chmod", "+x " + dir + "DesktopTip.exe").WaitForExit();

        Action().Commit(new Hashtable());

        // The started process runs independently, so the test polls up to 50 × 100 ms = 5 s for
        // its marker file.
        for (int i = 0; i < 50 && !File.Exists(dir + "started"); i++)
        {
            System.Threading.Thread.Sleep(100);
        }
        Assert.True(File.Exists(dir + "started"));
    }

    [Fact]
    public void InstallWritesPathsAndSharedFolderThenStopsAtFirewall()
    {
        Exception e = Assert.Throws<Exception>(() => Action().Install(new Hashtable()));

        Assert.Equal("No Windows NT OS", e.Message);
        // Install switches the working directory into CallingCards under targetdir; Dispose puts
        // it back.
        Assert.Equal(Path.GetFullPath(dir + "CallingCards"), Environment.CurrentDirectory);
        Assert.Equal(dir, Value("InstallPath"));
        Assert.Equal(dir + "Docs", Value("DocumentPath"));
    }

    [Fact]
    public void RollbackAndUninstallRemoveTheKeyThenStopAtFirewall()
    {
        CustomAction action = Action();
        // One action object runs both phases. The key is written again before each phase, so each
        // phase's removal is checked on its own.
        foreach (Action<IDictionary> phase in new Action<IDictionary>[] { action.Rollback, action.Uninstall })
        {
            action.AddInstallPathKey(dir);
            Exception e = Assert.Throws<Exception>(() => phase(new Hashtable()));
            Assert.Equal("No Windows NT OS", e.Message);
            Assert.Null(Value("InstallPath"));
        }
    }

    [Fact]
    public void InstallAndThePathKeyCallsPassOnAFailedRegistryWrite()
    {
        // A file in place of the key's folder in Mono's registry store makes the write fail.
        string blocked = "/etc/mono/registry/LocalMachine/software/dalvelin/callingcards";
        // The parent key is created first, so that only the last folder in the store's path is
        // replaced by a file.
        Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DALVELIN").Dispose();
        File.WriteAllText(blocked, "");
        try
        {
            CustomAction action = Action();
            // Record.Exception returns the thrown exception or null, and IsAssignableFrom also
            // accepts subclasses of IOException.
            Assert.IsAssignableFrom<IOException>(Record.Exception(() => action.Install(new Hashtable())));
            Assert.IsAssignableFrom<IOException>(Record.Exception(() => action.AddInstallPathKey(dir)));
            Assert.IsAssignableFrom<IOException>(Record.Exception(() => action.AddDocumentPathKey(dir)));
        }
        finally
        {
            File.Delete(blocked);
        }
    }

    [Fact]
    public void UninstallWithoutSavedStateLeavesTheKey()
    {
        CustomAction action = Action();
        action.AddInstallPathKey(dir);

        action.Uninstall(null);

        Assert.Equal(dir, Value("InstallPath"));
    }

    [Fact]
    public void AddInstallPathKeyUpdatesAnExistingKeyAndRemoveSubKeyIgnoresAMissingOne()
    {
        CustomAction action = Action();
        action.AddInstallPathKey("old");
        action.AddDocumentPathKey("docs");

        // Writing InstallPath again replaces its value but leaves DocumentPath in the same key
        // untouched.
        action.AddInstallPathKey("new");

        Assert.Equal("new", Value("InstallPath"));
        Assert.Equal("docs", Value("DocumentPath"));
        action.RemoveSubKey(KeyPath);
        // This second call targets a key that is already gone and must not throw.
        action.RemoveSubKey(KeyPath);
        Assert.Null(Value("DocumentPath"));
    }
}
