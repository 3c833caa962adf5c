/*
 * Supports the views' bindings: SetField stores a new value and raises PropertyChanged only when
 * the value actually changes, naming the calling property. RelayCommand wraps a synchronous or
 * asynchronous action as an always-enabled ICommand.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

namespace BelveTia.ViewModels
{
    /// <summary>Raises PropertyChanged for the bindings of the views.</summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Uses object.Equals, which handles nulls and boxes value types. Returning false lets
            // callers such as CurrentStep skip their side effects.
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }

    /// <summary>A command that runs an asynchronous action; the buttons bind to it.</summary>
    public class RelayCommand : ICommand
    {
        private readonly Func<Task> _execute;
        public RelayCommand(Func<Task> execute) { _execute = execute; }
        public RelayCommand(Action execute) { _execute = () => { execute(); return Task.CompletedTask; }; }

        /// <summary>
        /// The accessors are empty because CanExecute is always true. Buttons are never disabled,
        /// so view models must guard repeated calls themselves.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) => true;
        /// <summary>
        /// Because Execute is async void, an exception escaping the action is raised on the
        /// caller's synchronization context, not returned to the button.
        /// </summary>
        public async void Execute(object parameter) => await _execute();
    }
}
