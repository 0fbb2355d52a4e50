// Replacement written for this project (compile skeleton; filled in by the replacement work).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using mjUtility.IniF;
using Matrox.MatroxImagingLibrary;

namespace mjAutomationTools
{
    public class mjIOControlDevice
    {
        public List<mjInputPin> InputPins { get; protected set; }
        public List<mjOutputPin> OutputPins { get; protected set; }
    }

    public class mjInputPin
    {
        public bool IsActive { get; protected set; }
        public string Name { get; protected set; }
        public event EventHandler SignalChanged;
    }

    public class mjOutputPin
    {
        public mjOutputPin() { }
        public bool Active { get; set; }
    }

}
