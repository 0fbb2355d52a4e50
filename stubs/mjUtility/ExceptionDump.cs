// Replacement written for this project (compile skeleton; filled in by the replacement work).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Matrox.MatroxImagingLibrary;

namespace mjUtility.LogF
{
    public static class ExceptionDump
    {
        public static void DumpToFile(Exception err) { throw new NotImplementedException(); }
    }

}
