using System.Windows;
using System.Windows.Controls;
using BelveTia.ViewModels;

namespace BelveTia.Views
{
    /// <summary>
    /// Sign-in form. The mode is handed to SignInViewModel: 1 leads on to the main window's views,
    /// any other value to the shared parameter view.
    /// </summary>
    public partial class SignInView : UserControl
    {
        public SignInView(int mode)
        {
            InitializeComponent();
            DataContext = new SignInViewModel(mode);
        }

        // A PasswordBox does not bind its password, so it is handed on as it changes.
        private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is SignInViewModel vm) vm.Password = PasswordInput.Password;
        }
    }
}
