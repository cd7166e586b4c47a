// Stand-in for the AsyncAwaitBestPractices package: an event store that does not keep subscribers alive.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace AsyncAwaitBestPractices
{
    /// <summary>
    /// Handlers are kept per event name. An instance handler's target is held weakly and its
    /// subscription dropped once the target is collected; static handlers are held strongly.
    /// </summary>
    public class WeakEventManager<T>
    {
        private sealed class Subscription
        {
            public WeakReference Target;
            public MethodInfo Method;
        }

        private readonly Dictionary<string, List<Subscription>> _handlers = new Dictionary<string, List<Subscription>>();

        /// <summary>
        /// This stub accepts an empty or blank eventName in AddEventHandler and RemoveEventHandler,
        /// while the package throws ArgumentNullException for it.
        /// </summary>
        public void AddEventHandler(EventHandler<T> handler, [CallerMemberName] string eventName = "")
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(eventName, out var list))
                    _handlers[eventName] = list = new List<Subscription>();
                list.Add(new Subscription { Target = handler.Target == null ? null : new WeakReference(handler.Target), Method = handler.Method });
            }
        }

        public void RemoveEventHandler(EventHandler<T> handler, [CallerMemberName] string eventName = "")
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(eventName, out var list)) return;
                var index = list.FindIndex(s => s.Method == handler.Method && (s.Target == null ? handler.Target == null : s.Target.Target == handler.Target));
                if (index >= 0) list.RemoveAt(index);
            }
        }

        public void RaiseEvent(object sender, T args, string eventName)
        {
            var calls = new List<(object Target, MethodInfo Method)>();
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(eventName, out var list)) return;
                foreach (var s in list.ToArray())
                {
                    var target = s.Target?.Target;
                    if (s.Target != null && target == null) list.Remove(s);
                    else calls.Add((target, s.Method));
                }
            }
            foreach (var call in calls)
                call.Method.Invoke(call.Target, new object[] { sender, args });
        }
    }
}
