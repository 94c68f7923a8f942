/*
 * Exposes SetTimeout and Cancel delegates and turns a SetTimeout request into a later
 * NativeCommandExecutor.FireTimer call on the dispatcher of the thread that made the request.
 */
using System.Timers;
using System.Windows.Threading;

namespace TormeRa.Interop
{
    internal class TimerCallback
    {
        public delegate void FireTimer();

        /// <summary>
        /// Holding the delegates in fields keeps them reachable for as long as this instance lives.
        /// </summary>
        private readonly NativeCommandExecutor.SetTimeout m_setTimeout;
        private readonly NativeCommandExecutor.Cancel m_cancel;

        private readonly System.Timers.Timer m_timer;
        Dispatcher m_currentDispatcher;

        #region public interface

        public NativeCommandExecutor.SetTimeout SetTimeout
        {
            get
            {
                return m_setTimeout;
            }
        }

        public NativeCommandExecutor.Cancel Cancel
        {
            get
            {
                return m_cancel;
            }
        }

        public TimerCallback()
        {
            m_setTimeout = new NativeCommandExecutor.SetTimeout(SetTimeoutImpl);
            m_cancel = new NativeCommandExecutor.Cancel(CancelImpl);
            m_timer = new System.Timers.Timer();
            m_timer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
        }

        public void SetTimeoutImpl(int milliseconds)
        {
            //save the UI thread's Dispatcher
            m_currentDispatcher = Dispatcher.CurrentDispatcher;

            // A positive delay arms the one-shot timer; zero or a negative value posts FireTimer
            // to the dispatcher at once, without waiting.
            if (milliseconds > 0)
            {
                m_timer.Interval = milliseconds;
                m_timer.Enabled = true;
            }
            else
            {
                m_currentDispatcher.BeginInvoke(new FireTimer(FireTimerImpl), null);
            }
        }

        public void CancelImpl()
        {

        }

        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            // Elapsed is raised on a thread-pool thread and the timer restarts by default, so
            // disabling it here makes each SetTimeout fire only once.
            m_timer.Enabled = false;

            // BeginInvoke moves the callback onto the saved dispatcher's thread.
            m_currentDispatcher.BeginInvoke(new FireTimer(FireTimerImpl), null);
        }

        #endregion

        #region private methods

        private void FireTimerImpl()
        {
            NativeCommandExecutor.Instance.FireTimer();
        }

        #endregion
    }
}
