// Replacement written for this project (compile skeleton; filled in by the replacement work).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Matrox.MatroxImagingLibrary;

namespace mjMILUtility
{
    public class MilImageData
    {
        public MilImageData(MIL_ID image) { }
        public int Height { get; set; }
        public MIL_ID MILImage { get; set; }
        public IntPtr Scan0 { get; set; }
        public Size Size { get; set; }
        public int Stride { get; set; }
        public int Width { get; set; }
    }

}
