/*
 * Lets the user pick an install folder, which starts at a default path and can be changed with a
 * folder browser. On Next, it checks that the folder exists and can be written to, copies the
 * running executable into it under the client name, saves an ObrorioConfig there and copies the
 * intro video and icon if they sit beside the executable. It then creates a desktop shortcut,
 * starts the copied executable and closes. An exception at any step shows its message in the error
 * text and keeps the window open, and steps already done are not undone.
 */
using System;
using System.IO;
using System.Diagnostics;
using IOPath = System.IO.Path;
using System.Windows;
using System.Windows.Input;
using Forms = System.Windows.Forms;

namespace Launcher
{
    public partial class InstallWindow : Window
    {
        private const string ClientExeName = "Zandera.exe";
        private const string ConfigFileName = "Zandera.conf";
        private const string DefaultInstallDir = @"D:\Program Files\Zandera\";

        public InstallWindow()
        {
            InitializeComponent();
            PathBox.Text = DefaultInstallDir;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove lets the user drag the window by pressing anywhere on it; WPF only allows
            // it while the left button is down, which this handler ensures.
            DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens at the typed path, and Cancel leaves the text unchanged.
            using (var dlg = new Forms.FolderBrowserDialog
            {
                Description = "Wybierz folder instalacji Zandera",
                ShowNewFolderButton = true,
                SelectedPath = PathBox.Text
            })
            {
                if (dlg.ShowDialog() == Forms.DialogResult.OK)
                    PathBox.Text = dlg.SelectedPath;
            }
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = "";
            // Trimming turns a path of only spaces into an empty one, which is rejected below.
            var dir = (PathBox.Text ?? "").Trim();

            if (string.IsNullOrWhiteSpace(dir))
            {
                ErrorText.Text = "Wybierz folder instalacji.";
                return;
            }

            try
            {
                if (!Directory.Exists(dir))
                {
                    var answer = MessageBox.Show(
                        $"Folder nie istnieje:\n{dir}\n\nUtworzyć go?",
                        "Instalacja",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    // Declining to create the folder returns without any error message.
                    if (answer != MessageBoxResult.Yes)
                        return;

                    Directory.CreateDirectory(dir);
                }

                // A probe file is written and deleted before anything is copied, so a folder
                // without write access fails here with its message shown.
                var test = IOPath.Combine(dir, "__write_test.tmp");
                File.WriteAllText(test, "ok");
                File.Delete(test);

                // The installed client is a copy of this running executable, and the true flag
                // lets a reinstall overwrite an earlier copy.
                var currentExe = Process.GetCurrentProcess().MainModule.FileName;
                var targetExe = IOPath.Combine(dir, ClientExeName);

                File.Copy(currentExe, targetExe, true);

                var cfg = new ObrorioConfig { DirFileChose = dir, QuickLaunch = false, VolumeSettings = 50 };
                cfg.Save(dir);

                // Optional files are looked for next to the running executable, not in the working
                // directory, and a missing one is skipped.
                var srcIntro = IOPath.Combine(IOPath.GetDirectoryName(currentExe), "intro.mp4");
                var dstIntro = IOPath.Combine(dir, "intro.mp4");
                if (File.Exists(srcIntro))
                    File.Copy(srcIntro, dstIntro, true);

                var srcIcon = IOPath.Combine(IOPath.GetDirectoryName(currentExe), "ikona.ico");
                var dstIcon = IOPath.Combine(dir, "ikona.ico");
                if (File.Exists(srcIcon))
                    File.Copy(srcIcon, dstIcon, true);

                // The icon has already been copied at this point, so the shortcut can use the icon
                // in the target folder.
                EnsureDesktopShortcut(targetExe, dir);

                var psi = new ProcessStartInfo
                {
                    FileName = targetExe,
                    Arguments = "--installed",
                    WorkingDirectory = dir,
                    UseShellExecute = true
                };
                Process.Start(psi);

                Close();
            }
            catch (Exception ex)
            {
                ErrorText.Text = "Błąd: " + ex.Message;
            }
        }

        /// <summary>
        /// Builds the shortcut through the WScript.Shell COM object with late binding. Any old link
        /// is deleted first, and the empty catch means a failure only leaves the install without a
        /// shortcut.
        /// </summary>
        private void EnsureDesktopShortcut(string targetExe, string workingDir)
        {
            try
            {
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                var linkPath = IOPath.Combine(desktop, "Zandera Launcher.lnk");

                if (File.Exists(linkPath))
                    File.Delete(linkPath);

                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shell = Activator.CreateInstance(shellType);
                dynamic shortcut = shell.CreateShortcut(linkPath);

                shortcut.TargetPath = targetExe;
                shortcut.WorkingDirectory = workingDir;
                // A WindowStyle of 1 starts the target in a normal window.
                shortcut.WindowStyle = 1;

                var ico = IOPath.Combine(workingDir, "ikona.ico");
                if (File.Exists(ico))
                    shortcut.IconLocation = ico + ",0";
                else
                    shortcut.IconLocation = targetExe + ",0";

                shortcut.Save();
            }
            catch
            {
            }
        }
    }
}
