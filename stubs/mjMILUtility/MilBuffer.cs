// Replacement written for this project (compile skeleton; filled in by the replacement work).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Matrox.MatroxImagingLibrary;

namespace mjMILUtility
{
    public static class MilBuffer
    {
        public static MIL_ID AllocImage1(Size size) { throw new NotImplementedException(); }
        public static MIL_ID AllocImage16(Size size) { throw new NotImplementedException(); }
        public static MIL_ID AllocImage1FromeBitmap(Bitmap bmp) { throw new NotImplementedException(); }
        public static MIL_ID AllocImage24(Size size) { throw new NotImplementedException(); }
        public static MIL_ID AllocImage8(Size size) { throw new NotImplementedException(); }
        public static MIL_ID AllocImage8FromeBitmap(Bitmap bmp) { throw new NotImplementedException(); }
        public static MIL_ID AttachROI(MIL_ID parent, Rectangle roi) { throw new NotImplementedException(); }
        public static Size GetImageFileSize(string file) { throw new NotImplementedException(); }
        public static Size GetImageSize(MIL_ID image) { throw new NotImplementedException(); }
        public static Bitmap ToManagedBitmap(MIL_ID image, PixelFormat format) { throw new NotImplementedException(); }
    }

}
