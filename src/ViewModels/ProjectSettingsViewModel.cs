/*
 * The fields cache the current project's settings. The constructor fills them through
 * RefreshSettings, which writes the fields directly so the setters' DataSaver writes are skipped,
 * then raises one change for every property. Each public setter persists through DataSaver only
 * when SetField reports a changed value. The project key is read from UserData on each use, so
 * settings follow whichever project is current at that call.
 */
using System.Collections.Generic;

namespace BelveTia.ViewModels
{
    /// <summary>
    /// The current project's settings as DataSaver holds them: RefreshSettings reads them, and
    /// each setter stores its value at once. SettingsPages lists the pages in SettingsTabs' order.
    /// </summary>
    public class ProjectSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// These backing fields are written only by RefreshSettings and the setters below.
        /// </summary>
        private string _zipCode, _zoning, _constructionType, _phase, _quality, _projectPhase, _type;
        private int _selectedPageIndex;

        public ProjectSettingsViewModel()
        {
            RefreshSettings();
        }

        public List<string> SettingsPages { get; } = new List<string> { "Project", "Database", "Plan" };
        /// <summary>
        /// These are offered choices, but the Zoning setter accepts any string.
        /// </summary>
        public List<string> ZoningOptions { get; } = new List<string> { "Residential", "Commercial", "Industrial", "Mixed Use" };
        public List<string> ConstructionTypes { get; } = new List<string>
        {
            "Type I (Fire-Resistive)", "Type II (Non-Combustible)", "Type III (Ordinary)", "Type IV (Heavy Timber)", "Type V (Wood-Framed)",
        };

        /// <summary>
        /// A null project name becomes an empty key.
        /// </summary>
        private static string Project => UserData.Current_project_name ?? string.Empty;

        public int SelectedPageIndex { get => _selectedPageIndex; set => SetField(ref _selectedPageIndex, value); }

        /// <summary>
        /// Assigning the value already held makes SetField return false, so nothing is written.
        /// </summary>
        public string ZipCode { get => _zipCode; set { if (SetField(ref _zipCode, value)) DataSaver.SetZipCode(Project, value); } }
        public string Zoning { get => _zoning; set { if (SetField(ref _zoning, value)) DataSaver.SetZoning(Project, value); } }
        public string ConstructionType { get => _constructionType; set { if (SetField(ref _constructionType, value)) DataSaver.SetConstructionType(Project, value); } }
        public string Phase { get => _phase; set { if (SetField(ref _phase, value)) DataSaver.SetPhaseType(Project, value); } }
        public string Quality { get => _quality; set { if (SetField(ref _quality, value)) DataSaver.SetQualityType(Project, value); } }
        public string ProjectPhase { get => _projectPhase; set { if (SetField(ref _projectPhase, value)) DataSaver.SetProjectPhase(Project, value); } }
        public string Type { get => _type; set { if (SetField(ref _type, value)) DataSaver.SetType(Project, value); } }

        /// <summary>Reads the settings again, without writing them back.</summary>
        public void RefreshSettings()
        {
            _zipCode = DataSaver.GetZipCode(Project);
            _zoning = DataSaver.GetZoning(Project);
            _constructionType = DataSaver.GetConstructionType(Project);
            _phase = DataSaver.GetPhaseType(Project);
            _quality = DataSaver.GetQualityType(Project);
            _projectPhase = DataSaver.GetProjectPhase(Project);
            _type = DataSaver.GetType(Project);
            // An empty property name tells WPF bindings that every property changed.
            OnPropertyChanged(string.Empty);
        }
    }
}
