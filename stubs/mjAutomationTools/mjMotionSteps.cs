// Replacement written for this project (compile skeleton; filled in by the replacement work).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using mjUtility.IniF;
using Matrox.MatroxImagingLibrary;

namespace mjAutomationTools
{
    public class mjMotionSteps
    {
        public mjMotionSteps() { }
        public double ElapseInSec() { throw new NotImplementedException(); }
        public int Identify { get; protected set; }
        public bool IsTimeElapse() { throw new NotImplementedException(); }
        public bool IsTimeout() { throw new NotImplementedException(); }
        public virtual void Run() { }
        public void StartTimerSec(double sec) { }
        public mjMotionStepState State { get { return m_state; } }
        protected double m_detect_timeout;
        protected int m_identify;
        protected mjMotionExecutor m_machine;
        protected string m_msg;
        protected int m_now_step;
        protected mjMotionStepState m_state;
    }

    public enum mjMotionStepState
    {
        Idle,
        Done,
        Error,
    }

    public class mjMotionEventArgs : EventArgs
    {
        public mjMotionSteps Motion { get; protected set; }
    }

}
