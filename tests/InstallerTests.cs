/*
 * Tests the installer in LiveControlDesktop.exe by loading it through reflection and calling its
 * private static methods via Call. Each test gets its own temporary folder holding an install root
 * and a desktop folder, so shortcuts land there and not on a real desktop. Dispose deletes that
 * folder and the per-user uninstall registry key, but deletes the key only when InstalledPath
 * reports this test's root. Shortcuts are read back as Name=value text lines. The launch test also
 * needs xvfb-run and mono.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

public class InstallerTests : IDisposable
{
    /// <summary>
    /// Loaded once for every test; if the exe is absent beside the test assembly, the static
    /// initializer fails and so does every test in the class.
    /// </summary>
    static readonly Type Program = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LiveControlDesktop.exe")).GetType("Program");
    const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LiveControlDesktop";
    /// <summary>
    /// xUnit builds a new instance for each test, so the new Guid keeps tests from sharing files.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), "lc-test-" + Guid.NewGuid().ToString("N"));
    readonly string root, desktop;

    public InstallerTests()
    {
        root = Path.Combine(temp, "Studio");
        desktop = Path.Combine(temp, "Desktop");
    }

    public void Dispose()
    {
        // Only a registration that a test made is removed.
        if (Equals(Call("InstalledPath"), root)) Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
        // The desktop folder lives under temp too, so this also removes the shortcuts a test made.
        if (Directory.Exists(temp)) Directory.Delete(temp, true);
    }

    /// <summary>Calls one of Program's private static methods, throwing what it throws.</summary>
    static object Call(string name, params object[] args)
    {
        // Unwrapping the TargetInvocationException lets Assert.Throws see the exception type
        // Program itself threw. A name with no private static method gives a null MethodInfo and
        // so a NullReferenceException.
        try { return Program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException error) { throw error.InnerException; }
    }

    string Shortcut(string name) { return Path.Combine(desktop, name + ".lnk"); }

    [Fact]
    public void InstallExtractsRegistersAndVerifies()
    {
        Call("Install", root, desktop);
        // Registration is a separate step; without it InstalledPath below would not report root.
        Call("Register", root);
        foreach (string file in new[] { "App/client.pyc", "Runtime/pythonw.exe", "LiveControlDesktop.exe", ".livecontrol-install" })
            Assert.True(File.Exists(Path.Combine(root, file)), file);
        string[] shortcut = File.ReadAllLines(Shortcut("直播中控助手"));
        Assert.Contains("TargetPath=" + Path.Combine(root, "LiveControlDesktop.exe"), shortcut);
        Assert.Contains("Arguments=--open", shortcut);
        Assert.Equal(root, Call("InstalledPath"));
        // Passes only if a fresh install verifies without throwing.
        Call("VerifyInstallation", root);
    }

    [Theory]
    [InlineData("changed")]
    [InlineData("extra")]
    [InlineData("missing")]
    public void VerificationRefusesAlteredInstall(string change)
    {
        Call("Install", root, desktop);
        string client = Path.Combine(root, "App", "client.pyc");
        // Flipping the low bit keeps the file's length, so verification must compare content and
        // not just sizes.
        if (change == "changed") { byte[] data = File.ReadAllBytes(client); data[0] ^= 1; File.WriteAllBytes(client, data); }
        if (change == "extra") File.WriteAllText(Path.Combine(root, "App", "extra.pyc"), "");
        if (change == "missing") File.Delete(client);
        // All three cases expect InvalidDataException: changed content, an unexpected file in App,
        // and a missing file.
        Assert.Throws<InvalidDataException>(() => Call("VerifyInstallation", root));
    }

    [Fact]
    public void OpenStartsClientFromApp()
    {
        Call("Install", root, desktop);
        // -a makes xvfb-run pick a free display number, so the launcher gets a display even on a
        // headless machine.
        var start = new ProcessStartInfo("xvfb-run", "-a mono \"" + Path.Combine(root, "LiveControlDesktop.exe") + "\" --open")
        {
            UseShellExecute = false, RedirectStandardOutput = true
        };
        using (Process process = Process.Start(start))
        {
            // The launcher returns at once; the pipe ends when the client it started ends.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            // Proves the client was started with root/App as its working folder.
            Assert.Contains("stand-in client runs in " + Path.Combine(root, "App"), output);
        }
    }

    [Fact]
    public void RemoveKeepsUserFilesAndForeignShortcuts()
    {
        Call("Install", root, desktop);
        Directory.CreateDirectory(Path.Combine(root, "App", "user"));
        File.WriteAllText(Path.Combine(root, "App", "user", "notes.txt"), "mine");
        // Same folder, different name and a target outside root: Remove must leave this shortcut
        // alone.
        File.WriteAllText(Shortcut("直播中控客户端"), "TargetPath=/elsewhere/client.exe");
        Call("Remove", root, desktop, true);
        Assert.True(File.Exists(Path.Combine(root, "App", "user", "notes.txt")));
        Assert.True(File.Exists(Shortcut("直播中控客户端")));
        foreach (string gone in new[] { "App/client.pyc", "Runtime", "LiveControlDesktop.exe", ".livecontrol-install" })
            Assert.False(File.Exists(Path.Combine(root, gone)) || Directory.Exists(Path.Combine(root, gone)), gone);
        Assert.False(File.Exists(Shortcut("直播中控助手")));
        // Without the marker the folder is not taken for an install.
        Assert.Throws<InvalidOperationException>(() => Call("Remove", root, desktop, true));
    }

    [Fact]
    public void LocationAndPathRules()
    {
        string dataRoot = (string)Program.GetField("DataRoot", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.Throws<InvalidOperationException>(() => Call("ValidateLocation", "/ab", null));
        Assert.Throws<InvalidOperationException>(() => Call("ValidateLocation", Path.Combine(dataRoot, "sub"), null));
        Directory.CreateDirectory(Path.Combine(root, "App"));
        // A folder that already holds App but no marker file is refused.
        Assert.Throws<InvalidOperationException>(() => Call("ValidateLocation", root, null));
        File.WriteAllText(Path.Combine(root, ".livecontrol-install"), "");
        // An empty marker file is enough, so its presence decides, not its contents.
        Call("ValidateLocation", root, null);
        Assert.Throws<InvalidDataException>(() => Call("ProgramFile", root, "../x"));
        // Rejected although it starts with "App", so the check works on whole path segments, not
        // on a string prefix.
        Assert.Throws<InvalidDataException>(() => Call("ProgramFile", root, "AppX/y"));
        Assert.Equal(Path.Combine(root, "App", "y"), Call("ProgramFile", root, "App/y"));
    }

    [Fact]
    public void RunningClientClosesOnUpgradeEvent()
    {
        // A unique name per run keeps this mutex and event from meeting a real client's.
        string name = "LiveControlTest." + Guid.NewGuid().ToString("N");
        using (var ready = new ManualResetEventSlim())
        {
            var client = new Thread(() =>
            {
                // The thread stands in for a running client: it holds the named mutex and waits on
                // the name + ".UpgradeExit" event.
                using (var mutex = new Mutex(true, name))
                using (var exit = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".UpgradeExit"))
                {
                    ready.Set();
                    exit.WaitOne();
                    // ReleaseMutex must run on the owning thread, which is why the release stays
                    // inside this thread.
                    mutex.ReleaseMutex();
                }
            }) { IsBackground = true };
            client.Start();
            // Waiting here ensures both handles exist before EnsureClientClosed looks for them.
            ready.Wait();
            Call("EnsureClientClosed", root, name);
            // Join(1000) is true only if the thread ended within a second, that is, only if
            // EnsureClientClosed signalled the exit event.
            Assert.True(client.Join(1000));
        }
    }
}
