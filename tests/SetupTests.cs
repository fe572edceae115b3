using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

public class SetupTests {
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

    // Runs the built Setup.exe under mono as a user would, with stubs/ on PATH and TMPDIR set to
    // a new folder; a message box waits for a click, so the time limit fails the test.
    private static (int exitCode, string output, string tmp) Run(params string[] args) {
        string tmp = Directory.CreateTempSubdirectory().FullName;
        var startInfo = new ProcessStartInfo("mono", ["src/bin/Debug/net48/Setup.exe", .. args]) { WorkingDirectory = Root, RedirectStandardOutput = true };
        startInfo.Environment["TMPDIR"] = tmp;
        startInfo.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + startInfo.Environment["PATH"];
        using Process setup = Process.Start(startInfo)!;
        Task<string> output = setup.StandardOutput.ReadToEndAsync();
        if (!setup.WaitForExit(60000)) {
            setup.Kill(true);
            Assert.Fail("Setup did not exit: is a message box open?");
        }
        return (setup.ExitCode, output.Result, tmp);
    }

    [Fact]
    public void VerifyRejectsThePlaceholderPackageAndCleansUp() {
        var (exitCode, _, tmp) = Run("--verify");
        Assert.Equal(1, exitCode);
        Assert.Empty(Directory.EnumerateFileSystemEntries(tmp));
    }

    [Fact]
    public void InstallRunsWindowsInstallerOnTheExtractedPackageAndCleansUp() {
        var (exitCode, output, tmp) = Run();
        Assert.Equal(0, exitCode);
        Assert.Matches("^Windows Installer stand-in: msiexec /i " + Regex.Escape(tmp) + "/[^ ]+\\.msi /norestart$", output.Trim());
        Assert.Empty(Directory.EnumerateFileSystemEntries(tmp));
    }
}
