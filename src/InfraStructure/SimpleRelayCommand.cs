/*
 * Adapts a single Action<object> to ICommand; CanExecute always returns true and CanExecuteChanged
 * is never raised.
 */
using System;
using System.Windows.Input;

namespace WF6000MultiDownLoader.InfraStructure
{
    public class SimpleRelayCommand : ICommand
    {
        readonly Action<object> execute;
        public event EventHandler CanExecuteChanged;
        public SimpleRelayCommand(Action<object> execute)
        {
            this.execute = execute;
        }

        public void Execute(object parameter)
        {
            this.execute(parameter);
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }
    }
}
