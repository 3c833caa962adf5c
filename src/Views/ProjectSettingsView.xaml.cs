/*
 * Handles a settings screen: it labels the user's current plan on two plan cards, forwards logout
 * to the hosting main window, and creates cost-database items. The constructor fills the trade,
 * quality and unit combo boxes before the view loads. The create handler later reads those
 * selections together with the text fields, parses the three rates and sends everything to
 * AddItemClient. Controls are looked up by name; a missing control is skipped, or read as an empty
 * or zero value. Errors during loading and setup are swallowed, and only a failed item creation is
 * reported to the user.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Reflection;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using BelveTia.Models;
using BelveTia.ViewModels;

namespace BelveTia.Views
{
    public partial class ProjectSettingsView : UserControl
    {
        public ProjectSettingsView()
        {
            InitializeComponent();
            DataContext = new ProjectSettingsViewModel();
            this.Loaded += ProjectSettingsView_Loaded;
            InitializeDatabaseSettingsOptions();
        }

        private void ProjectSettingsView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var basicCard = this.FindName("BasicPlanCard") as Border;
                var proCard = this.FindName("ProPlanCard") as Border;
                var basicInline = this.FindName("BasicPlanCurrentInline") as Run;
                var proInline = this.FindName("ProPlanCurrentInline") as Run;

                // Both cards are needed before any styling is done; the two inline labels are
                // optional and are checked one at a time.
                if (basicCard == null || proCard == null) return;

                var defaultBorder = new SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225));
                // Falls back to the plain grey border when the resource lookup finds no brush.
                var activeBorder = (TryFindResource("PrimaryGradientBrush") as Brush) ?? defaultBorder;

                // Tier 1 is Pro; every other value, including zero, is Basic.
                bool isProActive = UserData.PlanTier == 1;
                // The borders do not depend on the tier: Basic always gets the 1px default border
                // and Pro the 2px active border, and only the label text below follows
                // isProActive.
                basicCard.BorderBrush = defaultBorder;
                basicCard.BorderThickness = new Thickness(1);
                proCard.BorderBrush = activeBorder;
                proCard.BorderThickness = new Thickness(2);
                // The "(Current plan)" label goes on the card of the user's tier.
                if (basicInline != null) basicInline.Text = isProActive ? "" : " (Current plan)";
                if (proInline != null) proInline.Text = isProActive ? " (Current plan)" : "";
            }
            catch { }
        }

        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            // Window.GetWindow returns the window hosting this control; if there is none, or it is
            // not a MainWindow, the click does nothing.
            var mainWindow = Window.GetWindow(this) as MainWindow;
            if (mainWindow == null) return;
            try
            {
                // Finds MainWindow's non-public instance handler by name and invokes it with this
                // click's sender and args, so logout runs the main window's own code. If the
                // method is not found, logoutHandler is null and nothing is invoked; any exception
                // it throws is swallowed.
                var logoutHandler = typeof(MainWindow).GetMethod("LogoutButton_Click", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                logoutHandler?.Invoke(mainWindow, new object[] { sender, e });
            }
            catch { }
        }

        private void InitializeDatabaseSettingsOptions()
        {
            try
            {
                // These fixed lists are the only choices offered, and the first entry of each
                // becomes the default selection.
                var tradeTypes = new List<string>
                {
                    "General", "Demolition", "Concrete", "Masonry", "Metals", "Wood & Plastics",
                    "Thermal & Moisture", "Openings", "Finishes", "Specialties", "Equipment", "Furnishings", "MEP"
                };
                var qualities = new List<string> { "Standard", "Economy", "Premium" };
                var units = new List<string> { "EA", "SF", "LF", "CY", "SY", "CF", "LB", "TON" };

                var tradeCombo = this.FindName("DbTradeTypeComboBox") as System.Windows.Controls.ComboBox;
                if (tradeCombo != null)
                {
                    tradeCombo.ItemsSource = tradeTypes;
                    // Index 0 is set only when nothing is selected, so an existing selection is
                    // kept.
                    if (tradeCombo.SelectedIndex < 0 && tradeTypes.Count > 0) tradeCombo.SelectedIndex = 0;
                }

                var qualityCombo = this.FindName("DbQualityComboBox") as System.Windows.Controls.ComboBox;
                if (qualityCombo != null)
                {
                    qualityCombo.ItemsSource = qualities;
                    if (qualityCombo.SelectedIndex < 0 && qualities.Count > 0) qualityCombo.SelectedIndex = 0;
                }

                var unitCombo = this.FindName("DbUnitComboBox") as System.Windows.Controls.ComboBox;
                if (unitCombo != null)
                {
                    unitCombo.ItemsSource = units;
                    if (unitCombo.SelectedIndex < 0 && units.Count > 0) unitCombo.SelectedIndex = 0;
                }
            }
            catch { }
        }

        private async void CreateDatabaseItem_Click(object sender, RoutedEventArgs e)
        {
            var nameTextBox = this.FindName("DbItemNameTextBox") as System.Windows.Controls.TextBox;
            var descTextBox = this.FindName("DbItemDescriptionTextBox") as System.Windows.Controls.TextBox;
            var tradeCombo = this.FindName("DbTradeTypeComboBox") as System.Windows.Controls.ComboBox;
            var qualityCombo = this.FindName("DbQualityComboBox") as System.Windows.Controls.ComboBox;
            var unitCombo = this.FindName("DbUnitComboBox") as System.Windows.Controls.ComboBox;
            var laborTextBox = this.FindName("DbLaborWageTextBox") as System.Windows.Controls.TextBox;
            var rateTextBox = this.FindName("DbProductionRateTextBox") as System.Windows.Controls.TextBox;
            var materialTextBox = this.FindName("DbMaterialRateTextBox") as System.Windows.Controls.TextBox;

            // A missing text box gives an empty string for the name and description but "0" for
            // the numeric fields, which then parse to zero.
            string name = nameTextBox?.Text?.Trim() ?? string.Empty;
            string description = descTextBox?.Text?.Trim() ?? string.Empty;
            // The "as string" cast works because each combo holds one of the string lists above;
            // no selection gives an empty string.
            string tradeType = tradeCombo?.SelectedItem as string ?? string.Empty;
            string quality = qualityCombo?.SelectedItem as string ?? string.Empty;
            string unit = unitCombo?.SelectedItem as string ?? string.Empty;
            string labor = laborTextBox?.Text?.Trim() ?? "0";
            string rate = rateTextBox?.Text?.Trim() ?? "0";
            string material = materialTextBox?.Text?.Trim() ?? "0";

            decimal laborPerHour, ratePerHour, materialRate;
            // NumberStyles.Any with the invariant culture accepts thousands separators, so
            // "1,250.50" parses to 1250.50. The TryParse result is ignored, so text that fails to
            // parse leaves the value at 0.
            decimal.TryParse(labor, NumberStyles.Any, CultureInfo.InvariantCulture, out laborPerHour);
            decimal.TryParse(rate, NumberStyles.Any, CultureInfo.InvariantCulture, out ratePerHour);
            decimal.TryParse(material, NumberStyles.Any, CultureInfo.InvariantCulture, out materialRate);

            try
            {
                // The production rate is passed before the labor wage in the argument list below.
                var client = new AddItemClient();
                // Called even with an empty name or zero rates; the result is dropped, and a
                // failure is shown.
                var _ = await client.CreateItemAsync(
                    name,
                    description,
                    tradeType,
                    ratePerHour,
                    laborPerHour,
                    materialRate,
                    quality,
                    unit
                );
            }
            catch (Exception ex)
            {
                // The exception message is added to the text shown; a successful creation shows
                // nothing.
                MessageBox.Show("The item could not be created: " + ex.Message, "Norvaza", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Groups under matching names the eight values that the create handler collects.
        /// </summary>
        private sealed class CreateDatabaseItemInput
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public string TradeType { get; set; }
            public decimal LaborWagePerHour { get; set; }
            public decimal ProductionRateEachPerHour { get; set; }
            public decimal MaterialRate { get; set; }
            public string Quality { get; set; }
            public string Unit { get; set; }
        }
    }
}
