/*
 * Code-behind for a WPF control that runs a quick estimate. The constructor gives the control its
 * own view model. Start disables the main window's tabs and top buttons, then queues the view
 * model's InitializeAndStart on the dispatcher. Unlock re-enables those controls and lets the main
 * window reset the Generate button. The view-estimate button asks the view model to save, and two
 * static helpers map an HTTP content type to a file extension and a file-dialog filter.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Timers;
using Newtonsoft.Json;
using BelveTia.ViewModels;

namespace BelveTia.Views
{
    public partial class QuickEstimateView : UserControl
    {
        public QuickEstimateView()
        {
            InitializeComponent();
            // Start looks for this view model in DataContext, so replacing it with another type
            // means no estimate is started.
            DataContext = new QuickEstimateViewModel();
        }

        public void Start()
        {
            // Lock MainWindow UI and navigation while the quick estimate runs
            MainWindow? mw = System.Windows.Application.Current?.MainWindow as MainWindow;
            if (mw != null)
            {
                try
                {
                    if (mw.MainTabs != null)
                    {
                        mw.MainTabs.IsEnabled = false;
                        mw.MainTabs.IsHitTestVisible = false;
                    }
                    if (mw.TopBackButton != null)
                    {
                        mw.TopBackButton.IsEnabled = false;
                        mw.TopBackButton.IsHitTestVisible = false;
                        // Only the buttons are dimmed to 0.5; the tabs are just disabled. Unlock
                        // sets all four back to 1.0.
                        mw.TopBackButton.Opacity = 0.5;
                    }
                    if (mw.GenerateEstimateButtonTop != null)
                    {
                        mw.GenerateEstimateButtonTop.IsEnabled = false;
                        mw.GenerateEstimateButtonTop.IsHitTestVisible = false;
                        mw.GenerateEstimateButtonTop.Opacity = 0.5;
                    }
                    if (mw.SettingsButtonTop != null)
                    {
                        mw.SettingsButtonTop.IsEnabled = false;
                        mw.SettingsButtonTop.IsHitTestVisible = false;
                        mw.SettingsButtonTop.Opacity = 0.5;
                    }
                }
                catch { }
            }

            // Initialize ViewModel
            // When DataContext is not a QuickEstimateViewModel, nothing is started.
            var vm = this.DataContext as BelveTia.ViewModels.QuickEstimateViewModel;
            if (vm != null)
            {
                // BeginInvoke queues the call instead of running it here, so Start returns first
                // and the lock above is already in place when InitializeAndStart runs with this
                // view.
                this.Dispatcher.BeginInvoke(new Action(() => vm.InitializeAndStart(this)));
            }
        }
        

        /// <summary>
        /// Undoes Start's lock when the estimate ends; the Generate button then follows its
        /// categories again.
        /// </summary>
        internal void Unlock()
        {
            MainWindow? mw = System.Windows.Application.Current?.MainWindow as MainWindow;
            if (mw == null) return;
            // Unlock works on the same four controls that Start locks.
            foreach (UIElement control in new UIElement[] { mw.MainTabs, mw.TopBackButton, mw.GenerateEstimateButtonTop, mw.SettingsButtonTop })
            {
                control.IsEnabled = true;
                control.IsHitTestVisible = true;
                control.Opacity = 1.0;
            }
            // This must run after the loop, because the loop enables Generate unconditionally;
            // this call then sets its final state.
            mw.UpdateGenerateButtonEnabled();
        }

        private void ViewEstimateButton_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as QuickEstimateViewModel)?.SaveEstimate();
        }

        internal static string GuessExtension(string? contentType)
        {
            if (string.IsNullOrWhiteSpace(contentType)) return ".bin";
            // Lower-casing makes the substring checks ignore case, so "Application/PDF" gives
            // ".pdf".
            contentType = contentType.ToLowerInvariant();
            // The checks are substring tests, and the first match wins. For example,
            // "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" fails the pdf,
            // zip, json and csv tests, then matches "spreadsheet" and gives ".xlsx".
            if (contentType.Contains("pdf")) return ".pdf";
            if (contentType.Contains("zip")) return ".zip";
            if (contentType.Contains("json")) return ".json";
            if (contentType.Contains("csv")) return ".csv";
            if (contentType.Contains("excel") || contentType.Contains("spreadsheet") || contentType.Contains("xlsx")) return ".xlsx";
            return ".bin";
        }

        internal static string BuildFilter(string? contentType, string defaultExt)
        {
            // The result is "label|pattern" pairs joined by "|". A matched type comes first, and
            // "All Files" is always kept as the fallback.
            string allFiles = "All Files|*.*";
            if (string.IsNullOrWhiteSpace(contentType)) return allFiles;
            contentType = contentType.ToLowerInvariant();
            // The tests run in the same order as GuessExtension, so the filter offered matches the
            // extension it picks.
            if (contentType.Contains("pdf")) return "PDF (*.pdf)|*.pdf|All Files|*.*";
            if (contentType.Contains("zip")) return "ZIP Archive (*.zip)|*.zip|All Files|*.*";
            if (contentType.Contains("json")) return "JSON (*.json)|*.json|All Files|*.*";
            if (contentType.Contains("csv")) return "CSV (*.csv)|*.csv|All Files|*.*";
            if (contentType.Contains("excel") || contentType.Contains("spreadsheet") || contentType.Contains("xlsx")) return "Excel (*.xlsx)|*.xlsx|All Files|*.*";
            return allFiles;
        }
    }
}
