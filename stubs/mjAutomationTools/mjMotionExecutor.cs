// Replacement written for this project (compile skeleton; filled in by the replacement work).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using mjUtility.IniF;
using Matrox.MatroxImagingLibrary;

namespace mjAutomationTools
{
    public class mjMotionExecutor
    {
        public mjMotionExecutor() { }
        public void AddToRun(mjMotionSteps motion) { }
        public virtual void Cloae() { }
        public double DetectTimeout { get; protected set; }
        public virtual bool Initial(string setting_file) { return true; }
        protected virtual bool InitialComponents() { return true; }
        protected virtual bool InitialMachineInfo(IniFile ini_reader) { return true; }
        public bool IsError { get; protected set; }
        public string LastError { get; set; }
        protected virtual void OnMotionDone(object sender, mjMotionEventArgs e) { }
        protected virtual void OnMotionStart(object sender, mjMotionEventArgs e) { }
        public bool Online { get; protected set; }
        protected virtual void RefreshStatus() { }
        public mjIOControlDevice VirtualIOControlDevice { get; protected set; }
        public void WriteLog(string msg) { }
        protected List<mjCamera> m_cameras;
        protected string m_last_error;
        protected List<mjLightingChannel> m_lighting_channels;
        protected List<mjMotionAxis> m_motion_axes;
        protected string m_name;
        protected bool m_online;
        protected mjMotionExecuteState m_state;
        protected mjIOControlDevice m_virtual_io_device;
    }

    public enum mjMotionExecuteState
    {
        Idle,
        Ready,
    }

}
