/*
 * Creates a SharedParamViewModel as its DataContext and forwards the combo box selection and the
 * Match and Save clicks to it. Unsaved and ParameterGroups pass straight through to the view
 * model.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using BelveTia.ViewModels;

namespace BelveTia.Views
{
    /// <summary>
    /// Categories tab. The work is SharedParamViewModel's; MainWindow reads and clears Unsaved and
    /// re-selects a group through ParameterGroupComboBox and ParameterGroups.
    /// </summary>
    public partial class SharedParamView : UserControl
    {
        private readonly SharedParamViewModel _viewModel = new SharedParamViewModel();

        public SharedParamView()
        {
            InitializeComponent();
            DataContext = _viewModel;
        }

        public bool Unsaved { get => _viewModel.Unsaved; set => _viewModel.Unsaved = value; }
        public ObservableCollection<ParameterGroupItem> ParameterGroups => _viewModel.ParameterGroups;

        private void ParameterGroupComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // BaseText is the category name without OST_, so the prefix is added back. A cleared
            // selection does nothing.
            if (ParameterGroupComboBox.SelectedItem is ParameterGroupItem group)
                _viewModel.LoadCategory(Enum.Parse<BuiltInCategory>("OST_" + group.BaseText));
        }

        private async void Match_Click(object sender, RoutedEventArgs e) => await _viewModel.MatchAsync();

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // SaveAsync also returns false when no category is loaded, which shows the same
            // message.
            if (!await _viewModel.SaveAsync()) MessageBox.Show("The line items could not be saved into the model.", "Norvaza");
        }
    }
}
