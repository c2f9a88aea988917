/*
 * Shows the license window, lets the user drag it with the left mouse button and closes it from
 * its close button.
 */
using System.Windows;
using System.Windows.Input;

namespace Launcher
{
    public partial class LicenseWindow : Window
    {
        public LicenseWindow()
        {
            InitializeComponent();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();
    }
}
