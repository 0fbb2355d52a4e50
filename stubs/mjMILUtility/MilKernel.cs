// Replacement written for this project (compile skeleton; filled in by the replacement work).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Matrox.MatroxImagingLibrary;

namespace mjMILUtility
{
    public static class MilKernel
    {
        public static bool ExamLicense() { throw new NotImplementedException(); }
        public static void Initial() { throw new NotImplementedException(); }
        public static void Release() { throw new NotImplementedException(); }
    }

}
