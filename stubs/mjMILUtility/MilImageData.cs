// Replacement of mjMILUtility's MilImageData, written for this project (the library is not to be had).
using System;
using System.Drawing;
using Matrox.MatroxImagingLibrary;

namespace mjMILUtility
{
    /// <summary>
    /// A read-only view of a MIL buffer's memory. It owns nothing; Scan0 stays valid while the buffer
    /// (or, for a child, its parent) lives, even after the child handle is freed.
    /// </summary>
    public class MilImageData
    {
        public MilImageData(MIL_ID image)
        {
            MilBuf buf = MilObjects.Buffer(image);
            MILImage = image;
            Scan0 = buf.Data;
            Stride = buf.Pitch;
            Width = buf.Width;
            Height = buf.Height;
        }

        public int Height { get; private set; }
        public MIL_ID MILImage { get; private set; }
        public IntPtr Scan0 { get; private set; }
        public int Stride { get; private set; }
        public int Width { get; private set; }

        public Size Size
        {
            get { return new Size(Width, Height); }
        }
    }
}
