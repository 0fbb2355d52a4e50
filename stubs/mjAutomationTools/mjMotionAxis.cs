// Replacement of the maker's mjAutomationTools axes, written for this project: a stand-in for the
// motion card's axes, moving in the machine's simulated time, and for the scan axis with its trigger window.
using System;
using mjUtility.IniF;

namespace mjAutomationTools
{
    /// <summary>
    /// A stand-in axis, [AxisN] of the machine file: Name, one speed in mm/s per speed name
    /// (LowSpeed, AutorunSpeed, ScanSpeed, ...) and HomeBackMM, the back-off of homing. A move runs
    /// at constant speed from where the axis is; it moves whether or not it is homed or its servo is
    /// on. A move at zero speed never arrives. Home is the physical position 0.
    /// </summary>
    public class mjMotionAxis
    {
        private readonly SectionData m_sec;
        private readonly Action<string> m_log;
        private readonly double m_home_back_mm;
        private double m_speed;
        private double m_origin;

        internal readonly object m_lock = new object();
        internal readonly mjSimClock m_clock;
        internal mjMove m_move;

        public string Name { get; }

        public bool IsMotionDone
        {
            get
            {
                lock (m_lock)
                {
                    return m_clock.Now >= m_move.T1;
                }
            }
        }

        internal double PositionMM
        {
            get
            {
                lock (m_lock)
                {
                    return m_move.At(m_clock.Now) - m_origin;
                }
            }
        }

        internal mjMotionAxis(SectionData sec, mjSimClock clock, Action<string> log)
        {
            m_sec = sec;
            m_clock = clock;
            m_log = log;
            Name = sec["Name"].ValueString;
            m_home_back_mm = sec["HomeBackMM"].ValueDouble;
        }

        /// <summary>
        /// Clears the alarm and stops where the axis is.
        /// </summary>
        public void Reset()
        {
            lock (m_lock)
            {
                MoveTo(m_move.At(m_clock.Now));
            }
        }

        /// <summary>
        /// Makes the present position read 0.
        /// </summary>
        public void ResetPosition()
        {
            lock (m_lock)
            {
                m_origin = m_move.At(m_clock.Now);
            }
        }

        /// <summary>
        /// The stand-in moves with the servo off too.
        /// </summary>
        public void ServoOn(bool on)
        {
        }

        /// <summary>
        /// Takes the speed of the given name for the next moves; an unknown name keeps the speed.
        /// </summary>
        public void SetMoveSpeed(string speed_name)
        {
            if (!m_sec.IsKeyExists(speed_name))
            {
                m_log(string.Format("Axis {0}: no speed {1}", Name, speed_name));
                return;
            }

            m_speed = m_sec[speed_name].ValueDouble;
        }

        public void T_HomeBackMove()
        {
            lock (m_lock)
            {
                MoveTo(m_move.At(m_clock.Now) + m_home_back_mm);
            }
        }

        public void T_HomePreMove()
        {
            lock (m_lock)
            {
                MoveTo(m_move.At(m_clock.Now) - m_home_back_mm);
            }
        }

        /// <summary>
        /// Moves to home, whose position then reads 0.
        /// </summary>
        public void HomeMove()
        {
            lock (m_lock)
            {
                m_origin = 0;
                MoveTo(0);
            }
        }

        public void T_MoveAbsoluteMM(double pos_mm)
        {
            lock (m_lock)
            {
                MoveTo(pos_mm + m_origin);
            }
        }

        /// <summary>
        /// Starts a move from where the axis is to a physical position; the caller holds m_lock.
        /// </summary>
        internal virtual void MoveTo(double target)
        {
            double now = m_clock.Now;
            double from = m_move.At(now);
            double distance = Math.Abs(target - from);
            double t1 = distance == 0 ? now : (m_speed > 0 ? now + distance / m_speed : double.PositiveInfinity);
            m_move = new mjMove(from, target, now, t1);
        }

        internal double Origin
        {
            get { return m_origin; }
        }
    }

    /// <summary>
    /// The scan axis (Y): [Axis1] also gives StandbyOffsetMM, the run-up before the trigger window,
    /// and OverrunMM, the travel past it. Every ScanMove passes the whole window
    /// [TriggerPosition, TriggerPosition + ScanLength], and the camera takes its line triggers from it.
    /// </summary>
    public class mjScanAxis : mjMotionAxis
    {
        private readonly double m_standby_offset_mm;
        private readonly double m_overrun_mm;
        private double m_trigger_mm;
        private double m_length_mm;
        private int m_scan_serial;
        private mjMove m_scan;
        private double m_scan_origin;
        private double m_scan_stop = double.PositiveInfinity;

        internal mjScanAxis(SectionData sec, mjSimClock clock, Action<string> log)
            : base(sec, clock, log)
        {
            m_standby_offset_mm = sec["StandbyOffsetMM"].ValueDouble;
            m_overrun_mm = sec["OverrunMM"].ValueDouble;
        }

        public void SetTriggerPositionMM(double pos_mm)
        {
            lock (m_lock)
            {
                m_trigger_mm = pos_mm;
            }
        }

        public void SetScanLengthMM(double len_mm)
        {
            lock (m_lock)
            {
                m_length_mm = len_mm;
            }
        }

        /// <summary>
        /// The stand-in fires its triggers during every ScanMove; starting and stopping them does nothing.
        /// </summary>
        public void StartTrigger()
        {
        }

        public void StopTrigger()
        {
        }

        /// <summary>
        /// Moves to the run-up point before the trigger window.
        /// </summary>
        public void StandbyMove()
        {
            lock (m_lock)
            {
                T_MoveAbsoluteMM(m_trigger_mm - m_standby_offset_mm);
            }
        }

        /// <summary>
        /// Moves through the trigger window and past it by the overrun.
        /// </summary>
        public void ScanMove()
        {
            lock (m_lock)
            {
                T_MoveAbsoluteMM(m_trigger_mm + m_length_mm + m_overrun_mm);
                m_scan = m_move;
                m_scan_origin = Origin;
                m_scan_stop = double.PositiveInfinity;
                m_scan_serial++;
            }
        }

        /// <summary>
        /// The number of ScanMoves so far, the trigger position and how far past it the last
        /// ScanMove has come (mm), also when a later move cut it short.
        /// </summary>
        internal int GetScan(out double trigger_mm, out double passed_mm)
        {
            lock (m_lock)
            {
                trigger_mm = m_trigger_mm;
                passed_mm = m_scan.At(Math.Min(m_clock.Now, m_scan_stop)) - m_scan_origin - m_trigger_mm;
                return m_scan_serial;
            }
        }

        internal override void MoveTo(double target)
        {
            m_scan_stop = Math.Min(m_scan_stop, m_clock.Now);
            base.MoveTo(target);
        }
    }

    /// <summary>
    /// One constant-speed move from From at T0 to To at T1 (simulated seconds).
    /// </summary>
    internal struct mjMove
    {
        internal readonly double From;
        internal readonly double To;
        internal readonly double T0;
        internal readonly double T1;

        internal mjMove(double from, double to, double t0, double t1)
        {
            From = from;
            To = to;
            T0 = t0;
            T1 = t1;
        }

        internal double At(double time)
        {
            if (time >= T1)
            {
                return To;
            }

            return time <= T0 ? From : From + (To - From) * (time - T0) / (T1 - T0);
        }
    }
}
