// Stand-in for Xamarin.CommunityToolkit.ObjectModel's AsyncCommand, AsyncCommand<T>, IAsyncCommand and IAsyncCommand<T>,
// with the members 004's PhotoPicker and the views bound to it call. As in the toolkit, a command made with
// allowsMultipleExecutions: false cannot execute again while a run is under way.
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Xamarin.CommunityToolkit.ObjectModel
{
    public interface IAsyncCommand : ICommand
    {
        Task ExecuteAsync();
    }

    public interface IAsyncCommand<T> : ICommand
    {
        Task ExecuteAsync(T parameter);
    }

    public abstract class BaseAsyncCommand : ICommand
    {
        readonly bool _allowsMultipleExecutions;
        int _executions;

        protected BaseAsyncCommand(bool allowsMultipleExecutions) => _allowsMultipleExecutions = allowsMultipleExecutions;

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _allowsMultipleExecutions || _executions == 0;

        /// <summary>Runs the command without waiting; a failure is thrown on, as the toolkit does without an onException.</summary>
        public async void Execute(object parameter) => await Run(parameter);

        protected async Task Run(object parameter)
        {
            if (++_executions == 1) CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            try
            {
                await ExecuteCore(parameter);
            }
            finally
            {
                if (--_executions == 0) CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected abstract Task ExecuteCore(object parameter);
    }

    public class AsyncCommand : BaseAsyncCommand, IAsyncCommand
    {
        readonly Func<Task> _execute;

        public AsyncCommand(Func<Task> execute, bool allowsMultipleExecutions = true) : base(allowsMultipleExecutions)
            => _execute = execute ?? throw new ArgumentNullException(nameof(execute));

        public Task ExecuteAsync() => Run(null);

        protected override Task ExecuteCore(object parameter) => _execute();
    }

    public class AsyncCommand<T> : BaseAsyncCommand, IAsyncCommand<T>
    {
        readonly Func<T, Task> _execute;

        public AsyncCommand(Func<T, Task> execute, bool allowsMultipleExecutions = true) : base(allowsMultipleExecutions)
            => _execute = execute ?? throw new ArgumentNullException(nameof(execute));

        public Task ExecuteAsync(T parameter) => Run(parameter);

        protected override Task ExecuteCore(object parameter) => _execute((T)parameter);
    }
}
