using System;
using System.Threading;
using System.Windows.Forms;

namespace DalriBex.Catering
{
    /// <summary>
    /// The background-work helper for the module. <paramref name="fail"/> receives the
    /// actual exception so callers can show an ApiException's own message.
    /// </summary>
    internal static class Bg
    {
        /// <summary>
        /// work runs on a thread-pool thread; done or fail then runs on owner's UI thread, and
        /// neither runs once owner is disposed or has no handle.
        /// </summary>
        public static void Run<T>(Control owner, Func<T> work, Action<T> done, Action<Exception> fail)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Captured rather than thrown so the outcome can be handed to the UI thread;
                // result keeps its default when work throws.
                T result = default(T);
                Exception error = null;
                try { result = work(); }
                catch (Exception ex) { error = ex; }

                // The form can close while the work is still running; BeginInvoke
                // on a half-torn-down Control throws, which must never escape to ThreadPool.
                if (owner == null || owner.IsDisposed || !owner.IsHandleCreated)
                    return;
                try
                {
                    owner.BeginInvoke((Action)(() =>
                    {
                        if (owner.IsDisposed) return; // checked again: the window could close while queued
                        if (error == null)
                        {
                            // Either callback may be null, in which case that outcome is dropped
                            // silently.
                            if (done != null) done(result);
                        }
                        else
                        {
                            // ApiException is expected and user-facing; anything else is a genuine fault worth keeping in the log as well.
                            if (!(error is ApiException))
                                AppState.Log("bg " + error);
                            if (fail != null) fail(error);
                        }
                    }));
                }
                catch (InvalidOperationException)
                {
                    // The form closed between the check above and BeginInvoke; nothing useful to do here.
                }
            });
        }

        /// <summary>
        /// Void-work overload. Delegates to the generic overload rather than duplicating
        /// the threading/marshalling logic above.
        /// </summary>
        public static void Run(Control owner, Action work, Action done, Action<Exception> fail)
        {
            // The bool result is a placeholder that lets void work reuse the generic marshalling.
            Run<bool>(owner,
                delegate { work(); return true; },
                delegate(bool ignored) { if (done != null) done(); },
                fail);
        }
    }
}
