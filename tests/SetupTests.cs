using System.Diagnostics;
using System.Reflection;
using Xunit;

// Runs the built SystemCareSetup.exe under mono as its users do, each test from a fresh working
// folder. The dialogs need an X display: the README's test command runs the tests under xvfb-run,
// and xdotool presses the keys. The tests of one class run one at a time, so one dialog is open at most.
public class SetupTests : IDisposable
{
    const string ProductLine = "gardeLia SystemCare 1.3.0 ";
    static readonly string Root = Metadata("Root");
    static readonly string Configuration = Metadata("Configuration");
    static readonly string SetupFolder = Path.Combine(Root, "bin", Configuration, "net48");
    static readonly string[] Payload =
    {
        "gardeLiaSystemCare.exe", "VERSION.txt", "runtime/SystemCare-GUI.ps1", "runtime/Check-PC-Drivers.bat",
        "runtime/Auto-Install-Missing-Drivers.bat", "runtime/Assets/gardelia-icon.ico",
        "runtime/Assets/gardelia-icon.png", "runtime/Assets/gardelia-logo.png",
    };

    readonly string work = Directory.CreateTempSubdirectory("setup-test-").FullName;
    string InstallDir => Path.Combine(work, "X");

    public void Dispose() => Directory.Delete(work, true);

    [Fact]
    public void SilentInstallCopiesPayloadMakesFoldersAndShortcut()
    {
        var (code, output) = Run($"/S --dir {InstallDir} /NOLAUNCH");

        Assert.Equal(0, code);
        foreach (string file in Payload)
        {
            Assert.Equal(File.ReadAllBytes(Source(file)), File.ReadAllBytes(Path.Combine(InstallDir, file)));
        }
        Assert.True(Directory.Exists(Path.Combine(InstallDir, "reports")));
        Assert.True(Directory.Exists(Path.Combine(InstallDir, "updates")));
        Assert.True(Directory.Exists(Path.Combine(InstallDir, "runtime", "DriverPacks")));
        Assert.DoesNotContain(ProductLine, output);
        // Mono maps the Start Menu folder to "", so the shortcut lands under the working folder.
        string exe = Path.Combine(InstallDir, "gardeLiaSystemCare.exe");
        Assert.Equal(new[] { exe, InstallDir, "gardeLia SystemCare", exe + ",0" },
            File.ReadAllLines(Path.Combine(work, "Programs", "gardeLia", "gardeLia SystemCare.lnk")));
    }

    [Fact]
    public void SilentInstallStartsTheProduct()
    {
        Assert.Contains(ProductLine + InstallDir, Run($"--silent --dir {InstallDir}").Output);
    }

    [Fact]
    public void InstallFolderComesFromTheFirstDirOrTheDefault()
    {
        // A trailing /DIR has no value and is ignored; switches match ignoring case.
        Assert.Equal(0, Run("--SILENT /NOLAUNCH /DIR").Code);
        Assert.True(File.Exists(Path.Combine(work, "data", "Programs", "gardeLia", "SystemCare", "gardeLiaSystemCare.exe")));

        Assert.Equal(0, Run("/s --no-launch --dir relative /DIR other").Code);
        Assert.True(File.Exists(Path.Combine(work, "relative", "gardeLiaSystemCare.exe")));
        Assert.False(Directory.Exists(Path.Combine(work, "other")));
    }

    [Fact]
    public void SilentFailureExitsWithOneAndNoDialog()
    {
        File.WriteAllText(InstallDir, "not a folder");

        // A dialog would keep the setup from exiting, and Run fails on that.
        Assert.Equal(1, Run($"/S --dir {InstallDir} /NOLAUNCH").Code);
        Assert.False(Directory.Exists(Path.Combine(work, "Programs")));
    }

    [Theory]
    [InlineData(2, false, false, "Escape")]
    [InlineData(0, true, false, "Return", "Escape")]
    [InlineData(0, true, true, "Return", "Return")]
    public void InteractiveInstallAsksThenInstallsAndOffersToStart(int expectedCode, bool installed, bool started, params string[] keys)
    {
        var (code, output) = Run($"/DIR {InstallDir}", keys);

        Assert.Equal(expectedCode, code);
        Assert.Equal(installed, File.Exists(Path.Combine(InstallDir, "gardeLiaSystemCare.exe")));
        Assert.Equal(started, output.Contains(ProductLine + InstallDir));
    }

    [Fact]
    public void InteractiveFailureShowsADialogThenExitsWithOne()
    {
        File.WriteAllText(InstallDir, "not a folder");

        Assert.Equal(1, Run($"/DIR {InstallDir}", "Return", "Return").Code);
        // An empty /DIR value fails before the first dialog, so the failure dialog is the only one.
        Assert.Equal(1, Run("/DIR ", "Return").Code);
    }

    [Fact]
    public void ReinstallOverwritesTheInstalledCopy()
    {
        string version = Path.Combine(InstallDir, "VERSION.txt");
        Assert.Equal(0, Run($"/S --dir {InstallDir} /NOLAUNCH").Code);
        File.WriteAllText(version, "changed");

        Assert.Equal(0, Run($"/S --dir {InstallDir} /NOLAUNCH").Code);
        Assert.Equal(File.ReadAllBytes(Source("VERSION.txt")), File.ReadAllBytes(version));
    }

    static string Metadata(string key) =>
        typeof(SetupTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;

    static string Source(string file) => file == "gardeLiaSystemCare.exe"
        ? Path.Combine(Root, "stubs", "gardeLiaSystemCare", "bin", Configuration, "net48", file)
        : Path.Combine(Root, "stubs", Path.GetFileName(file));

    // Starts the setup with the arguments, parted at spaces, presses each key on the next dialog
    // that opens, and returns the exit code with all that the setup and what it started printed.
    (int Code, string Output) Run(string arguments, params string[] keys)
    {
        var start = new ProcessStartInfo("mono") { WorkingDirectory = work, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(SetupFolder, "SystemCareSetup.exe"));
        foreach (string argument in arguments.Split(' '))
        {
            start.ArgumentList.Add(argument);
        }
        start.Environment["LD_LIBRARY_PATH"] = SetupFolder;
        start.Environment["XDG_DATA_HOME"] = Path.Combine(work, "data");
        using Process setup = Process.Start(start)!;
        Task<string> output = setup.StandardOutput.ReadToEndAsync();
        Task<string> error = setup.StandardError.ReadToEndAsync();
        string window = "";
        foreach (string key in keys)
        {
            window = NextDialog(window);
            Xdotool("windowfocus", "--sync", window, "key", key);
        }
        if (!setup.WaitForExit(30000))
        {
            setup.Kill(true);
            throw new TimeoutException("The setup did not exit: " + arguments);
        }
        return (setup.ExitCode, output.Result + error.Result);
    }

    static string NextDialog(string previous)
    {
        for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(100))
        {
            string window = Xdotool("search", "--onlyvisible", "--name", "^gardeLia SystemCare Setup$").Split('\n')[0];
            if (window != "" && window != previous)
            {
                return window;
            }
        }
        throw new TimeoutException("No new setup dialog opened.");
    }

    static string Xdotool(params string[] arguments)
    {
        var start = new ProcessStartInfo("xdotool", arguments) { RedirectStandardOutput = true };
        using Process xdotool = Process.Start(start)!;
        string output = xdotool.StandardOutput.ReadToEnd().Trim();
        xdotool.WaitForExit();
        return output;
    }
}
