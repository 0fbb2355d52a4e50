// Replacement of mjMILUtility's MilBuffer, written for this project (the library is not to be had).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Matrox.MatroxImagingLibrary;

namespace mjMILUtility
{
    /// <summary>
    /// Allocation, child buffers and bitmap conversion of MIL buffers. New buffers are zero-filled.
    /// </summary>
    public static class MilBuffer
    {
        public static MIL_ID AllocImage1(Size size)
        {
            return MilObjects.Add(MilBuf.Alloc(size.Width, size.Height, 1));
        }

        public static MIL_ID AllocImage8(Size size)
        {
            return MilObjects.Add(MilBuf.Alloc(size.Width, size.Height, 8));
        }

        public static MIL_ID AllocImage16(Size size)
        {
            return MilObjects.Add(MilBuf.Alloc(size.Width, size.Height, 16));
        }

        public static MIL_ID AllocImage24(Size size)
        {
            return MilObjects.Add(MilBuf.Alloc(size.Width, size.Height, 24));
        }

        /// <summary>
        /// A new 8-bit buffer holding the bitmap's gray values.
        /// </summary>
        public static MIL_ID AllocImage8FromeBitmap(Bitmap bmp)
        {
            return FromBitmap(bmp, 8);
        }

        /// <summary>
        /// A new 1-bit buffer: 1 where the bitmap's gray value is 128 or more.
        /// </summary>
        public static MIL_ID AllocImage1FromeBitmap(Bitmap bmp)
        {
            return FromBitmap(bmp, 1);
        }

        private static MIL_ID FromBitmap(Bitmap bmp, int bits)
        {
            if (bmp == null)
                throw new ArgumentNullException("bmp");
            MilBuf buf = MilBuf.Alloc(bmp.Width, bmp.Height, bits);
            MilImageFile.FromBitmap(bmp, buf);
            return MilObjects.Add(buf);
        }

        /// <summary>
        /// A child sharing the parent's memory (nestable); throws when roi is empty or outside the parent.
        /// </summary>
        public static MIL_ID AttachROI(MIL_ID parent, Rectangle roi)
        {
            return MilObjects.Add(MilObjects.Buffer(parent).Child(roi));
        }

        public static Size GetImageSize(MIL_ID image)
        {
            return MilObjects.Buffer(image).Size;
        }

        /// <summary>
        /// The pixel size of an image file, read through a stream.
        /// </summary>
        public static Size GetImageFileSize(string file)
        {
            return MilImageFile.FileSize(file);
        }

        /// <summary>
        /// An independent copy as Format8bppIndexed (gray palette) or Format24bppRgb.
        /// </summary>
        public static Bitmap ToManagedBitmap(MIL_ID image, PixelFormat format)
        {
            return MilImageFile.ToBitmap(MilObjects.Buffer(image), format);
        }
    }
}
