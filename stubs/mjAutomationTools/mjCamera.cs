// Replacement written for this project (compile skeleton; filled in by the replacement work).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using mjUtility.IniF;
using Matrox.MatroxImagingLibrary;

namespace mjAutomationTools
{
    public class mjCamera
    {
    }

    public class mjMono16KCamera : mjCamera
    {
        public event mjCaptureDoneEventHandler CaptureDone;
        public void Live(int frame_count) { }
        public void SetAcquisitionMode(mjAcquisitionMode mode, mjAcquisitionTriggerMode trigger_mode) { }
    }

    public enum mjAcquisitionMode
    {
        Continuous,
    }

    public enum mjAcquisitionTriggerMode
    {
        Line,
    }

    public delegate void mjCaptureDoneEventHandler(object sender, mjCaptureDoneEventArgs e);

    public class mjCaptureDoneEventArgs : EventArgs
    {
        public mjCaptureDoneEventArgs(int image_id, int image_width, int image_height, int image_pitch, IntPtr image_ptr) { }
        public int ImageHeight { get; protected set; }
        public int ImageID { get; protected set; }
        public int ImagePitch { get; protected set; }
        public IntPtr ImagePtr { get; protected set; }
        public int ImageWidth { get; protected set; }
    }

}
