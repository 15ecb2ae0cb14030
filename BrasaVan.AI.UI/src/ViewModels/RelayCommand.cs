/*
 * Wraps delegates as a WPF ICommand. CanExecuteChanged hooks CommandManager.RequerySuggested, so
 * InvalidateRequerySuggested calls re-check every command. A missing canExecute means the command
 * can always run.
 */
using System;
using System.Windows.Input;

namespace BrasaVan.AI.UI.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;
        
        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        { _execute = execute; _canExecute = canExecute; }
        
        public event EventHandler CanExecuteChanged { add => CommandManager.RequerySuggested += value; remove => CommandManager.RequerySuggested -= value; }
        public bool CanExecute(object p) => _canExecute?.Invoke(p) ?? true;
        public void Execute(object p) => _execute(p);
    }
}
