/*
 * ICommand that wraps a callback with an enabled flag, which callers switch through
 * SetExecuteState so bound controls query CanExecute again.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace ModbusTool.ViewModels
{
    public class CommandHandler : ICommand
    {
        private readonly Action<object> mAction;
        private bool mCanExecute;
        public CommandHandler(Action<object> action, bool canExecute)
        {
            mAction = action;
            mCanExecute = canExecute;
        }
        public event EventHandler CanExecuteChanged;
        public void SetExecuteState(bool canExecute)
        {
            mCanExecute = canExecute;
            if (CanExecuteChanged != null)
            {
                // Raised through the dispatcher, which blocks until handlers finish, so a
                // background thread can change the state while handlers run on the UI thread.
                Application.Current.Dispatcher.Invoke(() => CanExecuteChanged(this, EventArgs.Empty));
            }
        }
        public bool CanExecute(object parameter) 
        {
            return mCanExecute;
        }

        public void Execute(object parameter)
        {
            mAction(parameter);
        }
    }
}
