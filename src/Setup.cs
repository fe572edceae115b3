/*
 * Copies an embedded installer package into a new temporary folder, then either checks its SHA-256
 * against a fixed value or, once no instance holds the named mutex, runs msiexec on it and waits.
 * The installer's exit code becomes this process's exit code, and the finally block removes the
 * package and folder on every path, including early returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

internal class Setup {
    [STAThread]
    private static int Main(string[] args) {
        // A new GUID on each run gives a folder that no earlier run used, so the CreateNew open
        // below does not hit a leftover file.
        string dir = Path.Combine(Path.GetTempPath(), "CtrlSpace-" + Guid.NewGuid().ToString("N"));
        string msiPath = Path.Combine(dir, "CtrlSpace.msi");
        try {
            Directory.CreateDirectory(dir);
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("Setup.msi"))
            using (FileStream destination = File.Open(msiPath, FileMode.CreateNew, FileAccess.Write))
            {
                source.CopyTo(destination);
            }
            // This path is taken only when the single argument is exactly --verify. It shows no UI
            // and returns 0 on a match and 1 otherwise.
            if (args.Length == 1 && args[0] == "--verify") {
                using (var hasher = SHA256.Create())
                using (FileStream stream = File.OpenRead(msiPath))
                {
                    // BitConverter gives uppercase hex pairs joined by dashes, so removing the
                    // dashes leaves 64 characters to compare case-sensitively.
                    bool ok = BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-", "") == "136B14C8082E868BB4934DFBDEDADFAABC98848118985D5435F9CD891E0D8AF8";
                    return ok ? 0 : 1;
                }
            }
            Application.EnableVisualStyles();
            Mutex mutex;
            // Each opened handle is disposed at once, so this loop never keeps the mutex alive
            // itself.
            while (Mutex.TryOpenExisting("DigitalUnitDock01", out mutex)) {
                mutex.Dispose();
                if (MessageBox.Show("Right-click CtrlSpace in the system tray and choose Exit, then click Retry.", "CtrlSpace Setup", MessageBoxButtons.RetryCancel, MessageBoxIcon.Information) != DialogResult.Retry)
                    return 1602;
            }
            var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), "/i \"" + msiPath + "\" /norestart") { UseShellExecute = false };
            using (Process installer = Process.Start(startInfo))
            {
                installer.WaitForExit();
                int exitCode = installer.ExitCode;
                if (exitCode == 0) {
                    string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "CtrlSpace", "CtrlSpace.exe");
                    if (File.Exists(exe) && MessageBox.Show("Open CtrlSpace now?", "CtrlSpace Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) Process.Start(exe);
                } else if (exitCode != 1602 && exitCode != 3010) {
                    MessageBox.Show("Windows Installer returned error " + exitCode + ".", "CtrlSpace Setup");
                }
                return exitCode;
            }
        }
        catch (Exception exception) {
            MessageBox.Show(exception.Message, "CtrlSpace Setup");
            return 1;
        }
        finally {
            // Both deletes share one try, so a failed file delete also skips the folder delete.
            try { File.Delete(msiPath); Directory.Delete(dir); }
            catch (IOException) {}
            catch (UnauthorizedAccessException) {}
        }
    }
}
