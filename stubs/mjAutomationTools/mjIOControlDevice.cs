// Replacement of the maker's mjAutomationTools IO types, written for this project: a stand-in for the
// virtual IO device and its input and output pins. Inputs are set by a caller (SetActive), or follow an
// output after a delay, or start active, by the machine file's [VirtualIO] rules.
using System;
using System.Collections.Generic;
using mjUtility.IniF;

namespace mjAutomationTools
{
    /// <summary>
    /// The virtual IO device: 16 inputs, named by [VirtualIO] Input{i}, and 16 outputs.
    /// Input{i}.Follow=k makes input i follow output k after Input{i}.DelayMS (simulated time);
    /// Input{i}.Default=1 makes it start active.
    /// </summary>
    public class mjIOControlDevice
    {
        internal const int PinCount = 16;

        public List<mjInputPin> InputPins { get; } = new List<mjInputPin>();
        public List<mjOutputPin> OutputPins { get; } = new List<mjOutputPin>();

        internal mjIOControlDevice(SectionData sec, mjSimClock clock)
        {
            for (int i = 0; i < PinCount; i++)
            {
                OutputPins.Add(new mjOutputPin(clock));
            }

            for (int i = 0; i < PinCount; i++)
            {
                string key = "Input" + i;
                mjOutputPin source = sec.IsKeyExists(key + ".Follow") ? OutputPins[sec[key + ".Follow"].ValueInt32] : null;
                InputPins.Add(new mjInputPin(clock, sec[key].ValueString, sec[key + ".Default"].ValueBoolean,
                    source, sec[key + ".DelayMS"].ValueDouble / 1000));
            }
        }

        /// <summary>
        /// Raises SignalChanged on every input whose level changed since the last poll.
        /// </summary>
        internal void Poll()
        {
            foreach (mjInputPin pin in InputPins)
            {
                pin.Poll();
            }
        }
    }

    public class mjInputPin
    {
        private readonly mjSimClock m_clock;
        private readonly mjOutputPin m_source;
        private readonly double m_delay_sec;
        private volatile bool m_level;
        private bool m_reported;

        public string Name { get; }

        /// <summary>
        /// The level: that of the followed output as it was the delay ago, or else the level last set.
        /// </summary>
        public bool IsActive
        {
            get { return m_source != null ? m_source.WasActive(m_clock.Now - m_delay_sec) : m_level; }
        }

        public event EventHandler SignalChanged;

        internal mjInputPin(mjSimClock clock, string name, bool level, mjOutputPin source, double delay_sec)
        {
            m_clock = clock;
            Name = name;
            m_level = level;
            m_source = source;
            m_delay_sec = delay_sec;
            m_reported = IsActive;
        }

        /// <summary>
        /// Sets the level of an input that follows no output, as its sensor or button would.
        /// The executor raises SignalChanged on its next poll.
        /// </summary>
        public void SetActive(bool active)
        {
            m_level = active;
        }

        internal void Poll()
        {
            bool level = IsActive;
            if (level == m_reported)
            {
                return;
            }

            m_reported = level;
            if (SignalChanged != null)
            {
                SignalChanged(this, EventArgs.Empty);
            }
        }
    }

    public class mjOutputPin
    {
        private readonly mjSimClock m_clock;
        private readonly object m_lock = new object();
        private bool m_active;
        private bool m_before;
        private double m_changed_at = double.NegativeInfinity;

        /// <summary>
        /// An unattached pin: writes reach nothing.
        /// </summary>
        public mjOutputPin() { }

        internal mjOutputPin(mjSimClock clock)
        {
            m_clock = clock;
        }

        public bool Active
        {
            get { return m_active; }
            set
            {
                lock (m_lock)
                {
                    if (value == m_active)
                    {
                        return;
                    }

                    m_before = m_active;
                    m_active = value;
                    m_changed_at = m_clock != null ? m_clock.Now : 0;
                }
            }
        }

        /// <summary>
        /// The level the pin had at the given simulated time (only its last change is kept).
        /// </summary>
        internal bool WasActive(double time)
        {
            lock (m_lock)
            {
                return time >= m_changed_at ? m_active : m_before;
            }
        }
    }
}
