using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using QuabeRia.Apps.Common.Models;

namespace QuabeRia.Apps.Common.Views
{
    /// <summary>
    /// Change notification, lifecycle hooks and a registry of running command requests keyed by
    /// name. Sleep cancels every request; Resume re-executes those marked IsResumedCommand.
    /// </summary>
    public class CommandHandlerView : INotifyPropertyChanged
    {
        private readonly Dictionary<string, CommandRequest> _commandRequests = new Dictionary<string, CommandRequest>();
        private bool _isSleeping = false;

        public event PropertyChangedEventHandler PropertyChanged;

        public CommandHandlerView()
        {
        }

        public App CurrentApp => App.CurrentApp;

        /// <summary>
        /// Set by the base Init, so pages run Init once per instance.
        /// </summary>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// True between the base SubscribeEvents and UnSubscribeEvents.
        /// </summary>
        public bool IsSubscribed { get; private set; }

        /// <summary>
        /// Starts a fresh session: requests left from before, e.g. a sign-out, are not resumed.
        /// </summary>
        public virtual void Init()
        {
            IsInitialized = true;
            _isSleeping = false;
            lock (_commandRequests)
            {
                _commandRequests.Clear();
            }
        }

        public virtual void SubscribeEvents()
        {
            IsSubscribed = true;
        }

        public virtual void UnSubscribeEvents()
        {
            IsSubscribed = false;
        }

        public virtual void Sleep()
        {
            _isSleeping = true;
            foreach (var request in Requests())
            {
                Cancel(request);
            }
        }

        /// <summary>
        /// Acts only after a Sleep, so a second Resume does not start the commands twice. Each
        /// command registers a fresh request when it runs again.
        /// </summary>
        public virtual void Resume()
        {
            if (!_isSleeping) return;
            _isSleeping = false;

            foreach (var request in Requests().Where(x => x.IsResumedCommand))
            {
                RemoveRequest(request);
                if (request.Command != null && request.Command.CanExecute(request.CommandParameter))
                {
                    request.Command.Execute(request.CommandParameter);
                }
            }
        }

        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Registers a new request under key, replacing any earlier one with that key.
        /// </summary>
        public CommandRequest AddCommandRequest(string key, ICommand command, object commandParameter = null)
        {
            var request = new CommandRequest { Command = command, CommandParameter = commandParameter };
            lock (_commandRequests)
            {
                _commandRequests[key] = request;
            }
            return request;
        }

        public void RemoveCommandRequest(string key)
        {
            lock (_commandRequests)
            {
                _commandRequests.Remove(key);
            }
        }

        public CommandRequest GetCommandRequest(string key)
        {
            lock (_commandRequests)
            {
                return _commandRequests.TryGetValue(key, out var request) ? request : null;
            }
        }

        public void CancelCommandRequest(CommandRequest request, bool remove)
        {
            if (request == null) return;
            Cancel(request);
            if (remove)
            {
                RemoveRequest(request);
            }
        }

        private List<CommandRequest> Requests()
        {
            lock (_commandRequests)
            {
                return _commandRequests.Values.ToList();
            }
        }

        private void RemoveRequest(CommandRequest request)
        {
            lock (_commandRequests)
            {
                foreach (var key in _commandRequests.Where(x => x.Value == request).Select(x => x.Key).ToList())
                {
                    _commandRequests.Remove(key);
                }
            }
        }

        private static void Cancel(CommandRequest request)
        {
            foreach (var tokenSource in request.CancelTokenList.ToList())
            {
                tokenSource?.Cancel();
            }
        }
    }
}
