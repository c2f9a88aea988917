/*
 * Starts the game client from the program folder when Play is pressed, using the folder and
 * executable name passed in by the caller, and then closes the menu. If starting fails, the error
 * text is shown and the window stays open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace Launcher
{
    public partial class MenuWindow : Window
    {
        private readonly ObrorioConfig _cfg;
        private readonly string _baseDir;
        private readonly string _clientExeName;

        public MenuWindow(ObrorioConfig cfg, string baseDir, string clientExeName)
        {
            InitializeComponent();
            _cfg = cfg;
            _baseDir = baseDir;
            _clientExeName = clientExeName;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

        private void PlayBtn_Click(object sender, RoutedEventArgs e)
        {
            // Clears any message left by an earlier failed attempt.
            ErrorText.Text = "";
            try
            {
                // Klient pobrany przez aktualizację leży w folderze programu
                var psi = new ProcessStartInfo
                {
                    FileName = Path.Combine(_baseDir, _clientExeName),
                    WorkingDirectory = _baseDir,
                    UseShellExecute = true
                };
                // If the file cannot be started, this throws and control goes to the catch block
                // before Close runs.
                Process.Start(psi);

                Close();
            }
            catch (Exception ex)
            {
                // Okno zostaje otwarte i pokazuje błąd
                ErrorText.Text = "Błąd: " + ex.Message;
            }
        }
    }
}
