// Stand-in for the System.Windows.Threading part of WPF's WindowsBase, used where the launcher is
// not built on Windows. Mono's WindowsBase lacks Invoke(Action, DispatcherPriority) and its
// Invoke never returns, so this one runs the work on the thread that created the dispatcher,
// through that thread's SynchronizationContext (the Windows Forms message loop).
using System.Threading;

namespace System.Windows.Threading
{
    public enum DispatcherPriority
    {
        Normal = 9
    }

    public class Dispatcher
    {
        [ThreadStatic]
        static Dispatcher _Current;

        readonly Thread _Thread;
        readonly SynchronizationContext _Context;

        Dispatcher()
        {
            _Thread = Thread.CurrentThread;
            _Context = SynchronizationContext.Current;
        }

        public static Dispatcher CurrentDispatcher
        {
            get
            {
                if (_Current == null)
                {
                    _Current = new Dispatcher();
                }
                return _Current;
            }
        }

        public void Invoke(Action callback)
        {
            Invoke(callback, DispatcherPriority.Normal);
        }

        public void Invoke(Action callback, DispatcherPriority priority)
        {
            if (Thread.CurrentThread == _Thread)
            {
                callback();
            }
            else
            {
                _Context.Send(state => callback(), null);
            }
        }

        public void BeginInvoke(DispatcherPriority priority, Delegate method)
        {
            _Context.Post(state => method.DynamicInvoke(), null);
        }
    }
}
