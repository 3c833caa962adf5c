/*
 * Code-behind for a completion screen where one button raises OnReturnToStart so a hosting view
 * can navigate back, and another opens a web page through the operating system shell.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;

namespace BelveTia.Views
{
    public partial class UploadCompleteView : UserControl
    {
        /// <summary>
        /// Raised with no arguments, and if no handler is attached the click does nothing.
        /// </summary>
        public event Action OnReturnToStart;

        public UploadCompleteView()
        {
            InitializeComponent();
        }

        private void ReturnToStart_Click(object sender, RoutedEventArgs e)
        {
            OnReturnToStart?.Invoke();
        }

        /// <summary>
        /// UseShellExecute is set because the web address has to go to the shell, which hands it to
        /// the default browser.
        /// </summary>
        private void VisitNorvaza_Click(object sender, RoutedEventArgs e)
        {
            // Open the dashboard in the default browser
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://portal.example/dashboard/project",
                UseShellExecute = true
            });
        }
    }
}
