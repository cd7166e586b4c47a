// Stand-in for the AsyncAwaitBestPractices package: ICommands that run a Task.
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace AsyncAwaitBestPractices.MVVM
{
    public interface IAsyncCommand : ICommand
    {
        Task ExecuteAsync();
    }

    public interface IAsyncCommand<T> : ICommand
    {
        Task ExecuteAsync(T parameter);
    }

    /// <summary>
    /// Execute(object) starts the task without waiting; an exception it raises goes to
    /// onException (or stays in the unobserved task) and never to the caller.
    /// </summary>
    public class AsyncCommand : IAsyncCommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<object, bool> _canExecute;
        private readonly Action<Exception> _onException;
        private readonly bool _continueOnCapturedContext;

        public AsyncCommand(Func<Task> execute, Func<object, bool> canExecute = null, Action<Exception> onException = null, bool continueOnCapturedContext = false)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
            _onException = onException;
            _continueOnCapturedContext = continueOnCapturedContext;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        public Task ExecuteAsync() => _execute();

        /// <summary>
        /// With no onException, this stub leaves a failing task's exception unobserved, while the
        /// package's fire-and-forget lets it escape its async void handler and be rethrown.
        /// </summary>
        public void Execute(object parameter) => _ = Run();

        private async Task Run()
        {
            try
            {
                await _execute().ConfigureAwait(_continueOnCapturedContext);
            }
            catch (Exception ex) when (_onException != null)
            {
                _onException(ex);
            }
        }
    }

    /// <summary>As AsyncCommand; Execute(object) converts its parameter to T.</summary>
    public class AsyncCommand<T> : IAsyncCommand<T>
    {
        private readonly Func<T, Task> _execute;
        private readonly Func<object, bool> _canExecute;
        private readonly Action<Exception> _onException;
        private readonly bool _continueOnCapturedContext;

        public AsyncCommand(Func<T, Task> execute, Func<object, bool> canExecute = null, Action<Exception> onException = null, bool continueOnCapturedContext = false)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
            _onException = onException;
            _continueOnCapturedContext = continueOnCapturedContext;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        public Task ExecuteAsync(T parameter) => _execute(parameter);

        public void Execute(object parameter) => _ = Run(parameter);

        private async Task Run(object parameter)
        {
            try
            {
                // The package throws for a parameter that is not a T, and for null when T is a
                // value type; this stub instead converts it with Convert.ChangeType or passes
                // default.
                var value = parameter is T t ? t : parameter == null ? default : (T)Convert.ChangeType(parameter, typeof(T));
                await _execute(value).ConfigureAwait(_continueOnCapturedContext);
            }
            catch (Exception ex) when (_onException != null)
            {
                _onException(ex);
            }
        }
    }
}
