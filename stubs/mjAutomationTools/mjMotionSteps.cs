// Replacement of the maker's mjAutomationTools procedure base, written for this project: a step machine
// that the executor runs one Run() per tick, with a timer in the machine's simulated time.
using System;

namespace mjAutomationTools
{
    /// <summary>
    /// Base of a procedure. The derived Run() does one step per call and ends the procedure by
    /// setting m_state to Done, or to Error with m_msg.
    /// </summary>
    public class mjMotionSteps
    {
        protected int m_identify;
        protected mjMotionExecutor m_machine;
        protected bool m_detect_timeout = true;
        protected string m_msg = "";
        protected int m_now_step;
        protected mjMotionStepState m_state = mjMotionStepState.Ready;

        private double m_timer_start;
        private double m_timer_length;

        public int Identify
        {
            get { return m_identify; }
        }

        public mjMotionStepState State
        {
            get { return m_state; }
        }

        internal string Message
        {
            get { return m_msg; }
        }

        public virtual void Run()
        {
            if (m_state == mjMotionStepState.Ready)
            {
                m_state = mjMotionStepState.Running;
            }
        }

        protected void StartTimerSec(double sec)
        {
            m_timer_start = Now;
            m_timer_length = sec;
        }

        /// <summary>
        /// Seconds since the last StartTimerSec.
        /// </summary>
        protected double ElapseInSec()
        {
            return Now - m_timer_start;
        }

        /// <summary>
        /// True once the timer has run out.
        /// </summary>
        protected bool IsTimeElapse()
        {
            return ElapseInSec() >= m_timer_length;
        }

        /// <summary>
        /// True once the timer has run out, while timeout detection is on.
        /// </summary>
        protected bool IsTimeout()
        {
            return m_detect_timeout && IsTimeElapse();
        }

        /// <summary>
        /// Makes the procedure start from step 0, so the same object can run again.
        /// </summary>
        internal void Restart()
        {
            m_now_step = 0;
            m_state = mjMotionStepState.Ready;
            m_msg = "";
            StartTimerSec(0);
        }

        internal void Fail(string msg)
        {
            m_msg = msg;
            m_state = mjMotionStepState.Error;
        }

        private double Now
        {
            get { return m_machine.Clock.Now; }
        }
    }

    public enum mjMotionStepState
    {
        Ready,
        Running,
        Done,
        Error,
    }

    public class mjMotionEventArgs : EventArgs
    {
        public mjMotionEventArgs(mjMotionSteps motion)
        {
            Motion = motion;
        }

        public mjMotionSteps Motion { get; }
    }
}
