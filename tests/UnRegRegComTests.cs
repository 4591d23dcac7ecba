/*
 * Integration tests that run HD-UnRegRegCom and UnRegRegCom under mono as child processes and
 * check each child's exit code, log text, DeviceCaps value and .registered marker files. Run
 * resets the BrilaLix key before each child and gives the child a fresh log directory. ReadFresh
 * then reads values the child wrote through a new AppDomain. The last test drives Logger and Utils
 * inside the test process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BrilaLix.Common;
using Microsoft.Win32;
using Xunit;

// One class: its tests share the registry of MONO_REGISTRY_PATH and run one at a time.
public class UnRegRegComTests
{
    /// <summary>
    /// The test output directory, holding the programs and the Calratra files; the .registered
    /// markers are expected here.
    /// </summary>
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Windows versions with major number 5 or lower use the legacy proxy/stub DLL name.
    /// </summary>
    static readonly string ProxyStub = Environment.OSVersion.Version.Major <= 5 ? "CalratraProxyStubLegacy.dll" : "CalratraProxyStub.dll";
    const string IDispatchProxyStub = @"HKEY_CLASSES_ROOT\Interface\{00020400-0000-0000-C000-000000000046}\ProxyStubClsid32";

    static string NewDir()
    {
        // A random name under the temp path gives each caller a fresh, empty directory.
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }

    // The program in a child mono, InstallDir set (null: not set): its exit code, log and DeviceCaps
    static (int code, string log, string deviceCaps) Run(string program, string installDir)
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\BrilaLix"))
        {
            // A value of 0 turns off the message boxes that Oem would otherwise allow the child to
            // show.
            key.SetValue("IsMessageBoxToBeDisplayed", 0);
            // Removing DeviceCaps ensures a value read afterwards was written by this child; false
            // means a missing value is no error.
            key.DeleteValue("DeviceCaps", false);
            // Without InstallDir the child falls back to its base directory, which is Bin.
            key.DeleteValue("InstallDir", false);
            if (installDir != null)
                key.SetValue("InstallDir", installDir);
        }
        string dataHome = NewDir();
        ProcessStartInfo startInfo = new ProcessStartInfo("mono", Path.Combine(Bin, program + ".exe")) { UseShellExecute = false };
        // Mono maps LocalApplicationData to XDG_DATA_HOME, so each child writes its log under
        // dataHome/BrilaLix/Logs.
        startInfo.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        Process proc = Process.Start(startInfo);
        // Mono 6.8 may deadlock in Environment.Exit against a thread waking in a Monitor (mono/mono#10318): run again once
        if (!proc.WaitForExit(30000))
        {
            proc.Kill();
            // The same startInfo starts a second child, which is waited on with no time limit.
            proc = Process.Start(startInfo);
            proc.WaitForExit();
        }
        // The log name is the program name, matching Logger's FriendlyName-based file name.
        return (proc.ExitCode, File.ReadAllText(Path.Combine(dataHome, "BrilaLix", "Logs", program + ".log")),
            ReadFresh(RegistryManager.BaseKeyPath, "DeviceCaps"));
    }

    // Mono's registry keeps what it has read for the life of an AppDomain: read what a child wrote in a new one.
    static string ReadFresh(string keyName, string valueName)
    {
        // ApplicationBase set to Bin lets the new domain load this test assembly to run
        // ReadInDomain.
        AppDomain domain = AppDomain.CreateDomain("registry", null, new AppDomainSetup { ApplicationBase = Bin });
        // Key and value names cross into the domain as domain data, because the callback takes no
        // parameters.
        domain.SetData("key", new[] { keyName, valueName });
        domain.DoCallBack(ReadInDomain);
        return (string)domain.GetData("value");
    }

    static void ReadInDomain()
    {
        string[] key = (string[])AppDomain.CurrentDomain.GetData("key");
        // A missing value yields the default "", while a missing key yields null.
        AppDomain.CurrentDomain.SetData("value", Registry.GetValue(key[0], key[1], ""));
    }

    [Fact]
    public void HdRepairsOleAndRecordsFailedComExeRegistration()
    {
        // The IDispatch proxy/stub is spoiled first, so the later read shows whether the program
        // restored it.
        Registry.SetValue(IDispatchProxyStub, "", "{spoiled}");
        // The install directory is new and empty, and the run is expected to fail registering
        // CalratraSVC.exe and exit with 1.
        var run = Run("HD-UnRegRegCom", NewDir());
        Assert.Equal(1, run.code);
        Assert.Equal("{00020420-0000-0000-C000-000000000046}", ReadFresh(IDispatchProxyStub, ""));
        Assert.Contains("engine_state=Error;reason=RegisterComExe failed", run.deviceCaps);
        Assert.Contains("Unable to register CalratraSVC.exe", run.log);
    }

    [Fact]
    public void HdRecordsFailedDllLoad()
    {
        string installDir = NewDir();
        // Only the executable is copied, so CalratraC.dll is missing from the install directory
        // and loading it fails.
        File.Copy(Path.Combine(Bin, "CalratraSVC.exe"), Path.Combine(installDir, "CalratraSVC.exe"));
        var run = Run("HD-UnRegRegCom", installDir);
        Assert.Equal(1, run.code);
        Assert.Contains("engine_state=Error;reason=Unable to load DLL : " + Path.Combine(installDir, "CalratraC.dll"), run.deviceCaps);
    }

    [Fact]
    public void HdRegistersComExeAndDll()
    {
        // Old markers are deleted, so their presence afterwards shows this run registered both
        // files found in Bin.
        File.Delete(Path.Combine(Bin, "CalratraSVC.exe.registered"));
        File.Delete(Path.Combine(Bin, "CalratraC.dll.registered"));
        var run = Run("HD-UnRegRegCom", null);
        Assert.Equal(0, run.code);
        Assert.Contains("Oleaut Validation successful", run.log);
        Assert.Contains("Unregistration Successful.", run.log);
        Assert.Contains("Registration Successful.", run.log);
        Assert.True(File.Exists(Path.Combine(Bin, "CalratraSVC.exe.registered")));
        Assert.True(File.Exists(Path.Combine(Bin, "CalratraC.dll.registered")));
    }

    [Fact]
    public void ClientRecordsFailedProxyStubLoad()
    {
        string installDir = NewDir();
        // The empty install directory lacks the proxy/stub DLL, so its load fails.
        var run = Run("UnRegRegCom", installDir);
        Assert.Equal(1, run.code);
        Assert.Contains("engine_state=REG_REMOVAL_FAILED;reason=Unable to load DLL : " + Path.Combine(installDir, ProxyStub), run.deviceCaps);
    }

    [Fact]
    public void ClientRegistersProxyStub()
    {
        // Deleting the marker makes its later existence evidence of this run's registration.
        File.Delete(Path.Combine(Bin, ProxyStub + ".registered"));
        var run = Run("UnRegRegCom", null);
        Assert.Equal(0, run.code);
        Assert.Contains("Registration Successful.", run.log);
        Assert.True(File.Exists(Path.Combine(Bin, ProxyStub + ".registered")));
    }

    [Fact]
    public void SecondHolderIsToldOneRuns()
    {
        // Two instances of one program each open its log for appending
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewDir());
        // Two opens of the same log file in one process succeed because each allows the other read
        // and write sharing.
        Logger.InitUserLog();
        Logger.InitUserLog();
        Mutex first = null, second = null;
        // The first call creates the mutex and owns it; the second, with the same name, finds it
        // already exists.
        Assert.False(Utils.IsAlreadyRunning("UnRegRegComTests", ref first));
        Assert.True(Utils.IsAlreadyRunning("UnRegRegComTests", ref second));
    }
}
