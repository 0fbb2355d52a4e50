// Replacement of the maker's mjAutomationTools executor, written for this project: builds the machine's
// device stand-ins from the machine file and runs motion procedures on its own thread, one Run() per tick.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using mjUtility.IniF;

namespace mjAutomationTools
{
    /// <summary>
    /// Runs queued procedures (mjMotionSteps) one after another on its own thread, one Run() per
    /// tick, and polls every input each tick. The machine file gives:
    /// [Machine] Online, DetectTimeout (default true), TickMS (default 1), LogPath (default Log,
    /// relative to the machine file) and SimTimeScale (real seconds per simulated second, default 1;
    /// it scales the axes, the procedure timers and the input delays alike); [Axis0..2] (X, Y scan
    /// axis, Z), [Camera0], and [VirtualIO] (see the device stand-ins).
    /// </summary>
    public class mjMotionExecutor
    {
        private const int AxisCount = 3;
        private const int LightingCount = 3;

        protected string m_name = "";
        protected string m_last_error = "";
        protected bool m_online;
        protected volatile mjMotionExecuteState m_state = mjMotionExecuteState.Ready;
        protected List<mjMotionAxis> m_motion_axes = new List<mjMotionAxis>();
        protected List<mjCamera> m_cameras = new List<mjCamera>();
        protected List<mjLightingChannel> m_lighting_channels = new List<mjLightingChannel>();
        protected mjIOControlDevice m_virtual_io_device;

        private readonly Queue<mjMotionSteps> m_queue = new Queue<mjMotionSteps>();
        private readonly object m_log_lock = new object();
        private mjMotionSteps m_current;
        private volatile bool m_is_error;
        private volatile bool m_is_running;
        private bool m_is_closed;
        private Thread m_thread;
        private int m_tick_ms = 1;
        private string m_log_path;

        internal mjSimClock Clock { get; } = new mjSimClock();

        /// <summary>
        /// Ready when no procedure runs; the caller waits on it for a procedure to end.
        /// </summary>
        public mjMotionExecuteState State
        {
            get { return m_state; }
        }

        public bool Online
        {
            get { return m_online; }
        }

        public bool DetectTimeout { get; private set; } = true;

        public bool IsError
        {
            get { return m_is_error; }
        }

        public string LastError
        {
            get { return m_last_error; }
            protected set { m_last_error = value; }
        }

        public mjIOControlDevice VirtualIOControlDevice
        {
            get { return m_virtual_io_device; }
        }

        /// <summary>
        /// Reads the machine file, builds the devices, lets the derived class map them, and starts
        /// the executor thread. A second call starts afresh.
        /// </summary>
        public virtual bool Initial(string setting_file)
        {
            Stop();
            m_motion_axes.Clear();
            m_cameras.Clear();
            m_lighting_channels.Clear();
            if (!File.Exists(setting_file))
            {
                LastError = string.Format("lose machine file {0}!!", setting_file);
                return false;
            }

            IniFile ini = new IniFile();
            ini.Load(setting_file);
            string dir = mjSimPath.DirectoryOf(setting_file);
            m_log_path = mjSimPath.Combine(dir, ini["Machine"].IsKeyExists("LogPath") ? ini["Machine"]["LogPath"].ValueString : "Log");

            try
            {
                if (!InitialMachineInfo(ini))
                {
                    return false;
                }

                m_virtual_io_device = new mjIOControlDevice(ini["VirtualIO"], Clock);
                for (int i = 0; i < AxisCount; i++)
                {
                    SectionData sec = ini["Axis" + i];
                    m_motion_axes.Add(i == 1 ? new mjScanAxis(sec, Clock, WriteLog) : new mjMotionAxis(sec, Clock, WriteLog));
                }

                for (int i = 0; i < LightingCount; i++)
                {
                    m_lighting_channels.Add(new mjLightingChannel());
                }

                m_cameras.Add(new mjMono16KCamera(ini["Camera0"], dir, m_motion_axes[0], (mjScanAxis)m_motion_axes[1], WriteLog));

                if (!InitialComponents())
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                LastError = string.Format("machine setup error: {0}", ex.Message);
                return false;
            }

            foreach (mjCamera camera in m_cameras)
            {
                camera.Open();
            }

            lock (m_queue)
            {
                m_current = null;
                m_queue.Clear();
                m_is_closed = false;
                m_is_error = false;
                m_state = mjMotionExecuteState.Ready;
            }

            m_is_running = true;
            m_thread = new Thread(ThreadExecute);
            m_thread.Name = "mjMotionExecutor";
            m_thread.IsBackground = true;
            m_thread.Start();
            return true;
        }

        /// <summary>
        /// Reads the executor's own keys of [Machine].
        /// </summary>
        protected virtual bool InitialMachineInfo(IniFile ini_reader)
        {
            SectionData sec = ini_reader["Machine"];
            m_online = sec["Online"].ValueBoolean;
            DetectTimeout = !sec.IsKeyExists("DetectTimeout") || sec["DetectTimeout"].ValueBoolean;
            m_tick_ms = sec.IsKeyExists("TickMS") ? Math.Max(1, sec["TickMS"].ValueInt32) : 1;
            Clock.Scale = sec.IsKeyExists("SimTimeScale") && sec["SimTimeScale"].ValueDouble > 0 ? sec["SimTimeScale"].ValueDouble : 1;
            return true;
        }

        /// <summary>
        /// Maps the built devices to the machine's parts; the derived class does it.
        /// </summary>
        protected virtual bool InitialComponents()
        {
            return true;
        }

        /// <summary>
        /// Stops the executor thread and the cameras. A procedure still running ends as an error,
        /// and later AddToRun calls end at once with an error, leaving the executor Ready.
        /// </summary>
        public virtual void Cloae()
        {
            Stop();
            lock (m_queue)
            {
                if (m_current != null)
                {
                    WriteLog(string.Format("Procedure {0} cut off by close", m_current.Identify));
                }

                m_current = null;
                m_queue.Clear();
                m_is_closed = true;
                m_is_error = true;
                LastError = "executor closed";
                m_state = mjMotionExecuteState.Ready;
            }
        }

        /// <summary>
        /// Queues a procedure. The executor turns Busy at once and back to Ready when the queue
        /// has run out; a new batch clears the error of the last.
        /// </summary>
        public void AddToRun(mjMotionSteps motion)
        {
            lock (m_queue)
            {
                if (m_is_closed)
                {
                    m_is_error = true;
                    LastError = "executor closed";
                    return;
                }

                if (m_state == mjMotionExecuteState.Ready)
                {
                    m_is_error = false;
                    LastError = "";
                }

                m_queue.Enqueue(motion);
                m_state = mjMotionExecuteState.Busy;
            }
        }

        protected virtual void OnMotionStart(object sender, mjMotionEventArgs e)
        {
        }

        protected virtual void OnMotionDone(object sender, mjMotionEventArgs e)
        {
        }

        /// <summary>
        /// Called every tick: raises SignalChanged on every input that changed.
        /// </summary>
        protected virtual void RefreshStatus()
        {
            m_virtual_io_device.Poll();
        }

        /// <summary>
        /// Appends a time-stamped line to {LogPath}\{name}_{yyyyMMdd}.log. Safe from any thread.
        /// </summary>
        public void WriteLog(string msg)
        {
            if (m_log_path == null)
            {
                return;
            }

            DateTime now = DateTime.Now;
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", now, m_name, msg, Environment.NewLine);
            lock (m_log_lock)
            {
                try
                {
                    Directory.CreateDirectory(m_log_path);
                    File.AppendAllText(string.Format("{0}\\{1}_{2:yyyyMMdd}.log", m_log_path, m_name, now), line);
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Stops the executor thread and the cameras.
        /// </summary>
        private void Stop()
        {
            m_is_running = false;
            if (m_thread != null && m_thread != Thread.CurrentThread)
            {
                m_thread.Join();
            }

            foreach (mjCamera camera in m_cameras)
            {
                camera.Close();
            }
        }

        private void ThreadExecute()
        {
            while (m_is_running)
            {
                try
                {
                    RefreshStatus();
                    RunCurrent();
                }
                catch (Exception ex)
                {
                    WriteLog(string.Format("executor: {0}", ex.Message));
                }

                Thread.Sleep(m_tick_ms);
            }
        }

        /// <summary>
        /// Starts the next queued procedure when none runs, then runs one step of the current one.
        /// </summary>
        private void RunCurrent()
        {
            mjMotionSteps steps = m_current;
            if (steps == null)
            {
                lock (m_queue)
                {
                    if (m_queue.Count == 0)
                    {
                        return;
                    }

                    steps = m_current = m_queue.Dequeue();
                }

                steps.Restart();
                OnMotionStart(this, new mjMotionEventArgs(steps));
            }

            try
            {
                steps.Run();
            }
            catch (Exception ex)
            {
                steps.Fail(ex.Message);
            }

            if (steps.State != mjMotionStepState.Done && steps.State != mjMotionStepState.Error)
            {
                return;
            }

            if (steps.State == mjMotionStepState.Error)
            {
                WriteLog(string.Format("Procedure {0} error: {1}", steps.Identify, steps.Message));
                lock (m_queue)
                {
                    m_is_error = true;
                    LastError = steps.Message;
                    m_queue.Clear();
                }
            }

            OnMotionDone(this, new mjMotionEventArgs(steps));
            lock (m_queue)
            {
                m_current = null;
                if (m_queue.Count == 0 && !m_is_closed)
                {
                    m_state = mjMotionExecuteState.Ready;
                }
            }
        }
    }

    public enum mjMotionExecuteState
    {
        Ready,
        Busy,
    }

    /// <summary>
    /// The simulated clock of one machine: simulated seconds are real seconds / Scale.
    /// </summary>
    internal sealed class mjSimClock
    {
        private readonly Stopwatch m_watch = Stopwatch.StartNew();

        internal double Scale = 1;

        internal double Now
        {
            get { return m_watch.Elapsed.TotalSeconds / Scale; }
        }
    }

    /// <summary>
    /// Paths of the machine file and the files it names, joined with a backslash as the kernel does.
    /// </summary>
    internal static class mjSimPath
    {
        internal static string DirectoryOf(string path)
        {
            int i = path.LastIndexOfAny(new[] { '\\', '/' });
            return i < 0 ? "." : path.Substring(0, i);
        }

        internal static string Combine(string dir, string name)
        {
            bool rooted = name.StartsWith("/") || name.StartsWith("\\") || name.Contains(":");
            return rooted ? name : dir + "\\" + name;
        }
    }
}
