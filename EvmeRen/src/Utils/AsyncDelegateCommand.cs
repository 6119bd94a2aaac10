using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace EvmeRen.Utils
{
    /// <summary>
    /// Runs the task once at a time: CanExecute is false while it runs, and CanExecuteChanged is
    /// raised when it starts and when it ends.
    /// </summary>
    public class AsyncDelegateCommand : ICommand
    {
        private readonly Func<object, Task> execute;
        private bool isExecuting;

        public event EventHandler CanExecuteChanged;

        public AsyncDelegateCommand(Func<object, Task> execute)
        {
            this.execute = execute;
        }

        public bool CanExecute(object parameter)
        {
            return !isExecuting;
        }

        public async void Execute(object parameter)
        {
            if (isExecuting)
            {
                return;
            }
            SetExecuting(true);
            try
            {
                await execute(parameter);
            }
            finally
            {
                SetExecuting(false);
            }
        }

        private void SetExecuting(bool value)
        {
            isExecuting = value;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
