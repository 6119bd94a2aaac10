/*
 * Always-enabled commands that run a delegate: one ignores the parameter, and the generic one
 * passes it cast to T.
 */
using System;
using System.Windows.Input;

namespace EvmeRen.Utils
{
    public class DelegateCommand : ICommand
    {
        private readonly Action execute;

        // CanExecute never changes.
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public DelegateCommand(Action execute)
        {
            this.execute = execute;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            execute();
        }
    }

    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> execute;

        // CanExecute never changes.
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public DelegateCommand(Action<T> execute)
        {
            this.execute = execute;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // The cast throws InvalidCastException when the parameter is not a T, and
            // NullReferenceException for a null parameter when T is a value type.
            execute((T)parameter);
        }
    }
}
