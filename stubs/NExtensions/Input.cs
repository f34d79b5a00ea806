// Stand-in of NExtensions' bindable commands (net48's ICommand).
using System;
using System.Windows.Input;

namespace NExtensions.Input
{
    public class Command : ICommand
    {
        private readonly Action execute;

        public Command(Action execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => execute();
    }

    public class Command<T> : ICommand
    {
        private readonly Action<T> execute;

        public Command(Action<T> execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => execute((T)parameter);
    }
}
