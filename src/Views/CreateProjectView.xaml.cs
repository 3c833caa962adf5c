using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelveTia.Models;
using BelveTia.ViewModels;

namespace BelveTia.Views
{
    /// <summary>
    /// Interaction logic for CreateProjectView.xaml
    /// </summary>
    public partial class CreateProjectView : UserControl
    {
        /// <summary>
        /// Keeps its own view model, so any DataContext set by a parent is replaced once this runs.
        /// </summary>
        public CreateProjectView()
        {
            InitializeComponent();
            DataContext = new CreateProjectViewModel();
            Loaded += CreateProjectView_Loaded;
        }

        private void CreateProjectView_Loaded(object sender, RoutedEventArgs e)
        {
            // Attach zipcode input handler
            var zip = FindName("ZipcodeTextBox") as TextBox;
            if (zip != null)
            {
                zip.PreviewTextInput += ZipcodeTextBox_PreviewTextInput; // keyboard/typing for digits and length
            }
        }

        // Allow digits only and max 5 characters via typing
        private void ZipcodeTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // One input event can carry several characters, so every one is checked.
            var text = e.Text;
            // Reject if any non-digit present
            foreach (var ch in text)
            {
                if (!char.IsDigit(ch))
                {
                    e.Handled = true; // block non-digit chars (letters, dashes, slashes, etc.)
                    return;
                }
            }

            // Prevent exceeding 5 digits based on proposed text length
            var tb = sender as TextBox;
            if (tb != null)
            {
                // Selected text is subtracted because typing replaces it; with "12345" fully
                // selected, a new digit gives 0 + 1 = 1 and is let through.
                var currentLen = (tb.Text?.Length ?? 0) - tb.SelectionLength;
                var incomingLen = text?.Length ?? 0;
                // Pasting bypasses PreviewTextInput, so this check and the digit check only cover
                // typed input; MaxLength still caps the total at 5.
                if ((currentLen + incomingLen) > 5)
                {
                    e.Handled = true;
                }
            }
        }
    }
}
