/*
 * Installs the running executable for the current user, under the local application-data folder,
 * by copying it there with the WebView2 libraries, the runtimes folder, the web UI folder and the
 * icon placed beside it. It then creates desktop and Start Menu shortcuts, a per-user Run entry
 * and an Apps and Features uninstall entry, and marks the app settings as installed.
 * Run1ClickInstall drives that sequence, taking its target from GetInstallDir, copying folder
 * trees with CopyDirectory and writing .lnk files with CreateShortcut. RunUninstall reverses the
 * shortcuts, registry entries and settings flags using the same hard-coded names, so a name
 * changed in one place must change in the other. SetAutoStart toggles only the Run value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvriNix.Desktop.Patro
{
    public static class InstallerHelper
    {
        /// <summary>
        /// The path sits under the per-user LocalApplicationData folder, so installing needs no
        /// administrator rights. It is only computed here, and callers create the folder
        /// themselves.
        /// </summary>
        public static string GetInstallDir()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "EvriNix", "IxviVel");
        }

        /// <summary>
        /// Reads and writes the same "IxviVel" Run value that the installer writes, so enabling
        /// replaces the installer's /startup command with the current executable path and
        /// /delay_startup. Every registry failure is swallowed, so callers get no signal about
        /// whether the change took effect.
        /// </summary>
        public static void SetAutoStart(bool enable)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (key != null)
                    {
                        if (enable)
                        {
                            // Quotes around the path keep a folder name containing spaces together
                            // as one command token.
                            key.SetValue("IxviVel", "\"" + Application.ExecutablePath + "\" /delay_startup");
                        }
                        else
                        {
                            // Passing false means a missing value is not an error, so disabling
                            // twice is harmless.
                            key.DeleteValue("IxviVel", false);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns false after showing an error box. Any exception aborts the remaining steps and
        /// leaves earlier copies and shortcuts in place. When started from outside the install
        /// folder, it launches the installed copy and shuts this process down.
        /// </summary>
        public static bool Run1ClickInstall()
        {
            try
            {
                string destDir = GetInstallDir();
                if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);

                string currentExePath = Application.ExecutablePath;
                string baseDir = Path.GetDirectoryName(currentExePath);
                string destExePath = Path.Combine(destDir, "IxviVel.exe");
                string iconPath = Path.Combine(destDir, "IxviVel.ico");

                // Copy EXE to install dir if running from a different directory
                if (!string.Equals(currentExePath, destExePath, StringComparison.OrdinalIgnoreCase))
                {
                    // Overwriting is allowed so that a reinstall replaces an older copy. The check
                    // above skips this step when already running from the install folder, because
                    // copying a file onto itself throws.
                    File.Copy(currentExePath, destExePath, true);
                }

                // Copy WebView2 wrappers and runtimes
                string[] wrappers = new string[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" };
                // Each library is copied only if it sits beside the executable, and a missing one
                // is skipped silently rather than failing the install.
                foreach (var dll in wrappers)
                {
                    string srcDll = Path.Combine(baseDir, dll);
                    if (File.Exists(srcDll))
                    {
                        File.Copy(srcDll, Path.Combine(destDir, dll), true);
                    }
                }

                string runtimesSrc = Path.Combine(baseDir, "runtimes");
                if (Directory.Exists(runtimesSrc))
                {
                    // Merges into any existing runtimes folder and overwrites files that have the
                    // same name.
                    CopyDirectory(runtimesSrc, Path.Combine(destDir, "runtimes"));
                }

                string webUiSrc = Path.Combine(baseDir, "desktop-ui");
                if (!Directory.Exists(webUiSrc))
                {
                    // Falls back to the parent folder. For an executable at C:\build\bin\app.exe,
                    // it tries C:\build\bin\desktop-ui and then C:\build\desktop-ui. If neither
                    // exists, no web UI is copied.
                    webUiSrc = Path.Combine(baseDir, "..", "desktop-ui");
                }
                if (Directory.Exists(webUiSrc))
                {
                    CopyDirectory(webUiSrc, Path.Combine(destDir, "desktop-ui"));
                }

                // Copy icon if available
                string iconSrc = Path.Combine(baseDir, "IxviVel.ico");
                if (File.Exists(iconSrc))
                {
                    File.Copy(iconSrc, iconPath, true);
                }
                else
                {
                    // Uses the same parent-folder fallback. If neither icon exists, iconPath stays
                    // missing, and the shortcuts and DisplayIcon fall back to the executable.
                    string assetsIconSrc = Path.Combine(baseDir, "..", "Assets", "IxviVel.ico");
                    if (File.Exists(assetsIconSrc))
                    {
                        File.Copy(assetsIconSrc, iconPath, true);
                    }
                }

                // 1. Create Desktop Shortcut
                string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string desktopLink = Path.Combine(desktopDir, "सजिलो पात्रो.lnk");
                // Both shortcuts target the installed copy rather than the running file, so they
                // keep working after a downloaded copy is deleted.
                CreateShortcut(desktopLink, destExePath, iconPath, "सजिलो पात्रो (IxviVel) - नेपाली क्यालेन्डर, पञ्चाङ्ग र कुण्डली");

                // 2. Create Start Menu Shortcut
                string startMenuPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Microsoft", "Windows", "Start Menu", "Programs");
                string startMenuLink = Path.Combine(startMenuPath, "सजिलो पात्रो (IxviVel).lnk");
                // This file name must match the one RunUninstall deletes.
                CreateShortcut(startMenuLink, destExePath, iconPath, "सजिलो पात्रो (IxviVel)");

                // 3. Write Registry Auto-Startup key (/startup)
                using (RegistryKey startKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (startKey != null)
                    {
                        // Unlike SetAutoStart, this writes the installed path with /startup. If
                        // the Run key cannot be opened, the step is skipped without error.
                        startKey.SetValue("IxviVel", "\"" + destExePath + "\" /startup");
                    }
                }

                // 4. Register Windows Uninstaller entry in Apps and Features
                using (RegistryKey uninstallerKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\IxviVel"))
                {
                    // CreateSubKey creates the key when it is absent and opens it otherwise, so a
                    // reinstall overwrites these values in place.
                    if (uninstallerKey != null)
                    {
                        uninstallerKey.SetValue("DisplayName", "सजिलो पात्रो (IxviVel) - विन्डोज पात्रो, पञ्चाङ्ग तथा जन्मकुण्डली");
                        uninstallerKey.SetValue("DisplayVersion", "2.5.0");
                        uninstallerKey.SetValue("Publisher", "EvriNix");
                        // Falls back to the executable's own icon when no .ico was copied.
                        uninstallerKey.SetValue("DisplayIcon", File.Exists(iconPath) ? iconPath : destExePath);
                        // Apps and Features runs this command, which starts the installed
                        // executable with /uninstall.
                        uninstallerKey.SetValue("UninstallString", "\"" + destExePath + "\" /uninstall");
                        uninstallerKey.SetValue("InstallLocation", destDir);
                        uninstallerKey.SetValue("HelpLink", "https://evrinix.example/downloads");
                        // Stored as a DWORD rather than a string, so the uninstall list reads it
                        // as a number.
                        uninstallerKey.SetValue("EstimatedSize", 120, RegistryValueKind.DWord);
                    }
                }

                // 5. Update Settings to mark it as installed
                AppSettings settings = AppSettings.Load();
                // Settings are saved only after the copies and registry steps succeed. If an
                // earlier step throws, IsInstalled is never set.
                settings.IsInstalled = true;
                settings.RunOnStartup = true;
                settings.ShowTrayBanner = true;
                settings.TrayBannerMode = "CompactPill";
                settings.Save();

                // Run the installed EXE directly and close current running instance (which could be the temp downloaded EXE)
                if (!string.Equals(currentExePath, destExePath, StringComparison.OrdinalIgnoreCase))
                {
                    // Starts the installed copy before exiting, so there is no gap in which
                    // neither instance runs.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = destExePath,
                        Arguments = "/installed_welcome"
                    });
                    // Application.Exit asks the message loops to close. This method still returns
                    // true, and the caller keeps running until the loop ends.
                    Application.Exit();
                    return true;
                }

                // Already running from the install folder, so there is nothing to relaunch.
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("इन्स्टलेसन गर्दा त्रुटि भयो: " + ex.Message, "सजिलो पात्रो इन्स्टलर", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Removes what Run1ClickInstall registered: both shortcuts, the Run value, the uninstall
        /// key and two settings flags. Files in the install folder are left as they are. With
        /// silent set, no confirmation or result box appears, and errors are swallowed without
        /// exiting.
        /// </summary>
        public static void RunUninstall(bool silent = false)
        {
            if (!silent)
            {
                DialogResult result = MessageBox.Show("के तपाईं कम्प्युटरबाट 'सजिलो पात्रो (IxviVel)' पूर्ण रूपमा हटाउन (Uninstall गर्न) चाहनुहुन्छ?", "सजिलो पात्रो अनइन्स्टल", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                // Any answer other than Yes cancels the uninstall before anything is changed.
                if (result != DialogResult.Yes) return;
            }

            try
            {
                // Delete desktop shortcut
                string desktopLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "सजिलो पात्रो.lnk");
                // The shortcut names here must match those written by Run1ClickInstall.
                if (File.Exists(desktopLink)) File.Delete(desktopLink);

                // Delete Start Menu shortcut
                string startMenuLink = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Microsoft", "Windows", "Start Menu", "Programs", "सजिलो पात्रो (IxviVel).lnk");
                if (File.Exists(startMenuLink)) File.Delete(startMenuLink);

                // Remove Run registry key
                using (RegistryKey startKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (startKey != null)
                    {
                        startKey.DeleteValue("IxviVel", false);
                    }
                }

                // Remove Uninstaller registry key
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\IxviVel", false);

                // Update settings
                AppSettings settings = AppSettings.Load();
                // ShowTrayBanner and TrayBannerMode keep whatever values the install set.
                settings.IsInstalled = false;
                settings.RunOnStartup = false;
                settings.Save();

                if (!silent)
                {
                    MessageBox.Show("सजिलो पात्रो सफलतापूर्वक हटाइयो (Uninstalled successfully)!", "सजिलो पात्रो", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                // Reached only when every step succeeded. After an exception, the process keeps
                // running.
                Application.Exit();
            }
            catch (Exception ex)
            {
                if (!silent)
                {
                    MessageBox.Show("अनइन्स्टल गर्दा त्रुटि भयो: " + ex.Message, "त्रुटि", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Tries COM first and falls back to PowerShell when no file exists afterwards. Failures in
        /// both paths are swallowed, so callers never learn that a shortcut is missing.
        /// </summary>
        private static void CreateShortcut(string shortcutPath, string targetPath, string iconPath, string description)
        {
            // Use WScript.Shell via COM Dynamic to create a Windows shortcut reliably
            try
            {
                string dir = Path.GetDirectoryName(shortcutPath);
                // Creates the parent folder first so the .lnk file has somewhere to be written.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType != null)
                {
                    // The object is late-bound through dynamic, so member names are resolved at
                    // run time. A misspelt member would surface only as an exception caught below.
                    dynamic shell = Activator.CreateInstance(shellType);
                    dynamic shortcut = shell.CreateShortcut(shortcutPath);
                    shortcut.TargetPath = targetPath;
                    shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
                    shortcut.Description = description;
                    if (!string.IsNullOrEmpty(iconPath) && File.Exists(iconPath))
                    {
                        // The ",0" suffix selects the first icon in the file.
                        shortcut.IconLocation = iconPath + ",0";
                    }
                    shortcut.Save();
                }
            }
            catch { }

            // If COM fails, fall back to a simple PowerShell invocation
            if (!File.Exists(shortcutPath))
            {
                // The file-existence check above is the only signal that the COM path failed.
                try
                {
                    // Single quotes are doubled because each value goes inside a PowerShell
                    // single-quoted literal, so a folder named it's becomes 'it''s'. The braces
                    // are doubled for string.Format. An empty {4} yields if (''), which is false,
                    // so no icon is set.
                    string script = string.Format(
                        "$ws = New-Object -ComObject WScript.Shell; $s = $ws.CreateShortcut('{0}'); $s.TargetPath = '{1}'; $s.WorkingDirectory = '{2}'; $s.Description = '{3}'; if ('{4}') {{ $s.IconLocation = '{4},0' }}; $s.Save()",
                        shortcutPath.Replace("'", "''"),
                        targetPath.Replace("'", "''"),
                        Path.GetDirectoryName(targetPath).Replace("'", "''"),
                        description.Replace("'", "''"),
                        File.Exists(iconPath) ? iconPath.Replace("'", "''") : "");

                    var psi = new ProcessStartInfo("powershell", "-NoProfile -NonInteractive -Command \"" + script + "\"")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    using (var proc = Process.Start(psi))
                    {
                        // Waits at most 3000 ms and ignores the exit code. The outcome is never
                        // checked again.
                        proc.WaitForExit(3000);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Copies recursively and merges into an existing target, overwriting files with the same
        /// name. Files that exist only in the target are left. Exceptions propagate to
        /// Run1ClickInstall's catch.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string targetDir)
        {
            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            // Copy files
            string[] files = Directory.GetFiles(sourceDir);
            foreach (string file in files)
            {
                string fileName = Path.GetFileName(file);
                string destFile = Path.Combine(targetDir, fileName);
                File.Copy(file, destFile, true);
            }

            // Copy subdirectories recursively
            string[] subDirs = Directory.GetDirectories(sourceDir);
            foreach (string subDir in subDirs)
            {
                string dirName = Path.GetFileName(subDir);
                string destSubDir = Path.Combine(targetDir, dirName);
                CopyDirectory(subDir, destSubDir);
            }
        }
    }
}
