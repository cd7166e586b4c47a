/*
 * Bundles a command, its parameter, a resume flag and a list of cancellation token sources. The
 * CancelToken getter lazily creates a first source and always returns the first entry in the list,
 * while its setter appends instead of replacing. A source set later is therefore reachable only
 * through CancelTokenList.
 */
using System.Collections.Generic;
using System.Threading;
using System.Windows.Input;

namespace QuabeRia.Apps.Common.Models
{
    public class CommandRequest
    {
        /// <summary>
        /// Defaults to true, so a request counts as resumed unless a caller clears it.
        /// </summary>
        private bool _isResumedCommand = true;
        private List<CancellationTokenSource> _cancelTokenList = new List<CancellationTokenSource>();

        public ICommand Command { get; set; }
        public object CommandParameter { get; set; }
        public bool IsResumedCommand {
            get {
                return _isResumedCommand;
            }
            set {
                _isResumedCommand = value;
            }
        }

        public CancellationTokenSource CancelToken {
            get {
                if (_cancelTokenList == null) _cancelTokenList = new List<CancellationTokenSource>();
                if (_cancelTokenList.Count == 0) _cancelTokenList.Add(new CancellationTokenSource());
                return _cancelTokenList[0];
            }
            // A null value is ignored; any other value is appended after the existing sources.
            set {
                if (value != null)
                {
                    if (_cancelTokenList == null) _cancelTokenList = new List<CancellationTokenSource>();
                    _cancelTokenList.Add(value);
                }
            }
        }

        public List<CancellationTokenSource> CancelTokenList
        {
            get
            {
                return _cancelTokenList;
            }
            set
            {
                // Assigning null is ignored and the current list is kept.
                if (value != null)
                {
                    _cancelTokenList = value;
                }
            }
        }
    }
}
