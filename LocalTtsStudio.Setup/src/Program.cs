/*
 * Installs or removes a per-user copy of the application, choosing the mode from the command-line
 * arguments. Installing copies each embedded payload file into the install folder. Outside test
 * mode it also copies the setup program there, creates Start Menu and desktop shortcuts, and
 * registers an uninstall entry under the current user. Uninstalling removes the shortcuts, the
 * registry entry and the install folder. The test-root switches point everything at a given folder
 * and skip all shortcut, registry and dialog work.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TalreRen.LocalTtsStudio.Setup;

internal static class Program
{
    /// <summary>
    /// Used once after registration so the Windows shell picks up the new shortcuts and uninstall
    /// entry.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint eventId, uint flags, IntPtr item1, IntPtr item2);
    /// <summary>
    /// The files taken from the embedded payload, in copy order; each must exist as a resource
    /// named "payload." plus the file name.
    /// </summary>
    private static readonly string[] Files = new[]
    {
        "LocalTTSStudio.exe", "LocalTTSEngine.exe", "LocalTTSStudio.ico", "README.md",
        "LICENSE", "NOTICE.md", "MODEL_LICENSE.txt", "PYTHON_LICENSE.txt", "THIRD_PARTY_LICENSES.txt", "TRANSLATION_LICENSES.txt"
    };

    [STAThread]
    private static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        try
        {
            // Test mode needs exactly two arguments, the switch and a folder; any other argument
            // list installs to the default per-user folder.
            bool testMode = args.Length == 2 && (args[0] == "--test-root" || args[0] == "--uninstall-test-root");
            bool quietInstall = args.Length == 1 && args[0] == "--install-quiet";
            // && binds tighter than ||, so this is true for a lone "--uninstall" or for
            // "--uninstall-test-root" with a folder.
            bool uninstall = args.Length == 1 && args[0] == "--uninstall" || testMode && args[0] == "--uninstall-test-root";
            string installRoot = testMode
                ? Path.GetFullPath(args[1])
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "AI Craft Pad", "Local TTS Studio");
            string startMenuShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Local TTS Studio.lnk");
            string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Local TTS Studio.lnk");

            if (uninstall)
            {
                if (!testMode)
                {
                    if (File.Exists(startMenuShortcut)) File.Delete(startMenuShortcut);
                    if (File.Exists(desktopShortcut)) File.Delete(desktopShortcut);
                    // Passing false means a missing key is ignored rather than raising an error.
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TalreRenLocalTTS", false);
                }
                if (Directory.Exists(installRoot))
                {
                    string installedPath = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
                    // The trailing separator keeps a sibling folder whose name only starts with
                    // the root's name from matching. The check asks whether this setup program is
                    // running from inside the folder it must delete.
                    if (installedPath.StartsWith(Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        // Doubling single quotes escapes them inside PowerShell's single-quoted
                        // literal, so a path like O'Brien stays one argument.
                        string escapedRoot = installRoot.Replace("'", "''");
                        // A running program cannot delete its own folder, so a hidden PowerShell
                        // waits two seconds for this process to exit and then deletes the folder.
                        var info = new ProcessStartInfo("powershell.exe", "-NoProfile -WindowStyle Hidden -Command \"Start-Sleep -Seconds 2; Remove-Item -LiteralPath '" + escapedRoot + "' -Recurse -Force\"")
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false
                        };
                        Process.Start(info);
                    }
                    else Directory.Delete(installRoot, true);
                }
                // Only the install folder is deleted, so data kept elsewhere survives, as the
                // message says.
                if (!testMode) MessageBox.Show("Local TTS Studio was uninstalled. Your settings and generated WAV files were kept.");
                return 0;
            }

            Directory.CreateDirectory(installRoot);
            foreach (string file in Files)
            {
                string destination = Path.Combine(installRoot, file);
                // Opening each existing file with FileShare.None throws if the app still holds it
                // open. All files are checked before any is overwritten, so a running app aborts
                // setup without leaving a half-updated install.
                if (File.Exists(destination))
                {
                    using var locked = File.Open(destination, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                }
            }
            foreach (string file in Files)
            {
                using var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload." + file);
                // A missing resource aborts setup, and files already copied in this loop stay in
                // place.
                if (input == null) throw new IOException("Missing installer payload: " + file);
                using var output = File.Create(Path.Combine(installRoot, file));
                input.CopyTo(output);
            }

            if (!testMode)
            {
            string currentInstaller = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            string copiedInstaller = Path.Combine(installRoot, "LocalTTSStudio-Setup.exe");
            // Skipped when setup runs from its installed copy, where the source and target are the
            // same file.
            if (!string.Equals(currentInstaller, copiedInstaller, StringComparison.OrdinalIgnoreCase))
                File.Copy(currentInstaller, copiedInstaller, true);

            // COM avoids adding a WScript assembly reference just to create shortcuts.
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            dynamic shell = Activator.CreateInstance(shellType);
            foreach (string shortcutPath in new[] { startMenuShortcut, desktopShortcut })
            {
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = Path.Combine(installRoot, "LocalTTSStudio.exe");
                shortcut.WorkingDirectory = installRoot;
                // The ",0" suffix selects the first icon in the .ico file.
                shortcut.IconLocation = Path.Combine(installRoot, "LocalTTSStudio.ico") + ",0";
                shortcut.Description = "Local TTS Studio — private speech and translation";
                shortcut.Save();
            }
            string staleStartShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "AI Craft Pad Local TTS Studio.lnk");
            if (File.Exists(staleStartShortcut))
            {
                string stalePath = shell.CreateShortcut(staleStartShortcut).TargetPath;
                // The old shortcut is removed only if its target still exists and carries the
                // expected product name; otherwise it is left alone.
                if (File.Exists(stalePath) && FileVersionInfo.GetVersionInfo(stalePath).ProductName == "AI Craft Pad Local TTS Studio") File.Delete(staleStartShortcut);
            }

            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TalreRenLocalTTS"))
            {
                key.SetValue("DisplayName", "AI Craft Pad Local TTS Studio");
                key.SetValue("Publisher", "AI Craft Pad");
                key.SetValue("DisplayVersion", "0.3.1");
                key.SetValue("DisplayIcon", Path.Combine(installRoot, "LocalTTSStudio.ico"));
                key.SetValue("InstallLocation", installRoot);
                // The uninstall command points at the copy of setup made above, so uninstall keeps
                // working after the original download is gone.
                key.SetValue("UninstallString", "\"" + Path.Combine(installRoot, "LocalTTSStudio-Setup.exe") + "\" --uninstall");
            }
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
            if (!quietInstall && MessageBox.Show("Local TTS Studio is installed. Open it now?", "Installation complete", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                var start = new ProcessStartInfo(Path.Combine(installRoot, "LocalTTSStudio.exe")) { WorkingDirectory = installRoot, UseShellExecute = true };
                Process.Start(start);
            }
            }
            else Console.WriteLine("INSTALL_TEST_PASS " + installRoot);
            return 0;
        }
        catch (Exception ex)
        {
            // Test runs print the full exception to stderr; normal runs show a dialog, because a
            // locked file from the app still running is the usual cause. Both return exit code 1.
            if (args.Length > 0 && args[0].Contains("test-root")) Console.Error.WriteLine(ex);
            else MessageBox.Show("Close Local TTS Studio (including its tray icon) and try again.\n\n" + ex.Message, "Local TTS Studio setup failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
