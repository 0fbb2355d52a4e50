/*
 * Tests pinning down the image helpers (aoiProcess, MilBuffer, MilImageData) and the MIL calls the
 * kernel relies on: file round trips, child buffers sharing parent memory, binarize conditions and
 * mask statistics, morphology, polygon fill, profiles and edge search, and unit conversions. Each
 * test allocates MIL buffers, fills known pixels through Row or Gradient, runs the operation, and
 * compares pixels read back through Values. Buffers are freed by hand, children before their
 * parents. File tests work inside a TestFolder and name their files through dir.File.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Matrox.MatroxImagingLibrary;
using mjMILUtility;
using Xunit;

namespace AOIKernel.Tests
{
    public class ImageHelperTests
    {
        /// <summary>
        /// Job 19: LoadImage reads an 8-bit gray PNG through a stream into an independent bitmap with
        /// the same pixels (CopyImage's deep copy), and gives null for a missing file.
        /// </summary>
        [Fact]
        public void LoadImageGivesAnIndependentCopyOfTheFile()
        {
            using (var dir = new TestFolder())
            {
                // Pixel i holds i * 37 % 256, so neighbouring pixels differ. The odd width of 7
                // gives the managed 8-bit bitmap padded rows, which a pixel copy has to step over.
                MIL_ID img = Gradient(7, 5);
                string png = dir.File("a.png");
                using (Bitmap bmp = MilBuffer.ToManagedBitmap(img, PixelFormat.Format8bppIndexed))
                using (FileStream fs = File.Create(png))
                    bmp.Save(fs, ImageFormat.Png);
                using (Bitmap loaded = aoiProcess.LoadImage(png))
                {
                    // The PNG is deleted while the loaded bitmap is still open. This only succeeds
                    // if LoadImage kept no handle on the file, and the comparison after it shows
                    // the pixels do not depend on the file.
                    File.Delete(png);
                    Assert.Equal(PixelFormat.Format8bppIndexed, loaded.PixelFormat);
                    Assert.Equal(Values(img), Values(loaded));
                }
                Assert.Null(aoiProcess.LoadImage(png));
                MIL.MbufFree(img);
            }
        }

        /// <summary>
        /// 8-bit images come back exactly from PNG, BMP (MbufExport) and TIFF (MbufSave through
        /// SaveMILImage8/LoadMILImage8, the recipe's match images); a 1-bit mask is saved as 0/255.
        /// </summary>
        [Fact]
        public void ImageFilesRoundTripExactly()
        {
            using (var dir = new TestFolder())
            {
                MIL_ID img = Gradient(13, 6);
                MIL.MbufExport(dir.File("b.bmp"), MIL.M_BMP, img);
                MIL.MbufExport(dir.File("c.tiff"), 4101L, img);
                // d.tiff goes through the kernel's own saver, while b.bmp and c.tiff are written
                // by MbufExport directly.
                aoiProcess.SaveMILImage8(img, dir.File("d.tiff"));
                using (Bitmap bmp = MilBuffer.ToManagedBitmap(img, PixelFormat.Format8bppIndexed))
                using (FileStream fs = File.Create(dir.File("e.png")))
                    bmp.Save(fs, ImageFormat.Png);
                foreach (string name in new[] { "b.bmp", "c.tiff", "d.tiff", "e.png" })
                {
                    MIL_ID back = MIL.M_NULL;
                    // back starts as M_NULL and is passed by ref, so LoadMILImage8 allocates a new
                    // buffer on each pass, and the loop frees it.
                    aoiProcess.LoadMILImage8(ref back, dir.File(name));
                    Assert.Equal(Values(img), Values(back));
                    MIL.MbufFree(back);
                }
                // This is a cross path: GDI+ reads the TIFF that MIL wrote, and
                // AllocImage8FromeBitmap brings it back into MIL.
                using (Bitmap bmp = aoiProcess.LoadImage(dir.File("d.tiff")))
                {
                    MIL_ID back = MilBuffer.AllocImage8FromeBitmap(bmp);
                    Assert.Equal(Values(img), Values(back));
                    MIL.MbufFree(back);
                }

                // A white 1-bit pixel comes back from the file as 255, not as 1.
                MIL_ID mask = MilBuffer.AllocImage1(new Size(3, 2));
                MIL.MbufClear(mask, MIL.M_COLOR_WHITE);
                MIL.MbufSave(dir.File("m.tif"), mask);
                MIL_ID gray = MIL.M_NULL;
                aoiProcess.LoadMILImage8(ref gray, dir.File("m.tif"));
                Assert.All(Values(gray), v => Assert.Equal(255, v));
                MIL.MbufFree(gray);
                MIL.MbufFree(mask);
                MIL.MbufFree(img);
            }
        }

        /// <summary>
        /// Child buffers (nested too) write into their parent's memory and stay readable through
        /// MilImageData after the child is freed; a child reaching outside throws. MbufCreate2d wraps
        /// caller memory, and MimFlip swaps rows in place.
        /// </summary>
        [Fact]
        public unsafe void ChildBuffersShareTheParentMemory()
        {
            // The grandchild sits at (1,1) inside the child at (2,3), so it covers parent pixels
            // (3,4) to (4,5).
            MIL_ID parent = MilBuffer.AllocImage8(new Size(10, 8));
            MIL_ID child = MilBuffer.AttachROI(parent, new Rectangle(2, 3, 5, 4));
            MIL_ID grandchild = MilBuffer.AttachROI(child, new Rectangle(1, 1, 2, 2));
            MIL.MbufClear(child, MIL.M_COLOR888(7, 7, 7));
            // Each assertion below expects 255 where 300 was written. The parent sum is 16
            // child-only pixels at 7 plus 4 grandchild pixels at 255, which is 1132.
            MIL.MbufClear(grandchild, 300);
            // The image data is taken before the children are freed. Its Scan0 points at the
            // grandchild's origin inside parent memory, and its stride is the parent's 10. So
            // p[Stride + 1] is parent pixel (4,5).
            var data = new MilImageData(grandchild);
            MIL.MbufFree(grandchild);
            MIL.MbufFree(child);
            byte* p = (byte*)data.Scan0;
            Assert.Equal(10, data.Stride);
            Assert.Equal(255, p[data.Stride + 1]);
            Assert.Equal(16 * 7 + 4 * 255, Values(parent).Sum());
            Assert.Equal(255, aoiProcess.GetImage8Value(parent, new Point(3, 4)));
            // x 6 plus width 5 ends at 11, past the 10 px parent. The next call shows that a zero
            // width also throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => MilBuffer.AttachROI(parent, new Rectangle(6, 0, 5, 1)));
            Assert.Throws<ArgumentOutOfRangeException>(() => MilBuffer.AttachROI(parent, new Rectangle(0, 0, 0, 1)));

            // Twelve bytes hold a 3x3 image with a row pitch of 4, so the rows read {0,1,2},
            // {4,5,6} and {8,9,10}. Byte 11 is the unused pad.
            IntPtr mem = Marshal.AllocHGlobal(4 * 3);
            for (int i = 0; i < 12; i++)
                ((byte*)mem)[i] = (byte)i;
            MIL_ID alias = MIL.M_NULL;
            MIL.MbufCreate2d(MIL.M_DEFAULT_HOST, 3, 3, 8, MIL.M_IMAGE + MIL.M_PROC, MIL.M_HOST_ADDRESS, 4, (ulong)(long)mem, ref alias);
            MIL_ID frame = MilBuffer.AllocImage8(new Size(3, 3));
            // The wrapped pixels are copied into a buffer of frame's own, and the alias is freed
            // before the flip. The flip then reverses the rows, and byte 11 of the caller memory
            // is left as it was.
            MIL.MbufCopy(alias, frame);
            MIL.MbufFree(alias);
            MIL.MimFlip(frame, frame, MIL.M_FLIP_VERTICAL, MIL.M_NULL);
            Assert.Equal(new[] { 8, 9, 10, 4, 5, 6, 0, 1, 2 }, Values(frame));
            Assert.Equal(11, ((byte*)mem)[11]);
            Marshal.FreeHGlobal(mem);
            MIL.MbufFree(frame);
            MIL.MbufFree(parent);
        }

        /// <summary>
        /// MimBinarize: LESS/GREATER strict, _OR_EQUAL inclusive, M_FIXED + cond as the bare cond,
        /// M_COMPOSITE_MIN_FIXED as "greater than"; M_BIMODAL (DoMilAutoBinarize) returns a threshold
        /// between the two modes. The mask statistics DoBlob uses count only under the mask.
        /// </summary>
        [Fact]
        public void BinarizeConditionsAndMaskStatistics()
        {
            // These values sit just below, on and just above the threshold of 128, which separates
            // strict conditions from inclusive ones.
            MIL_ID src = Row(100, 127, 128, 129, 200);
            MIL_ID dst = MilBuffer.AllocImage1(new Size(5, 1));
            var expected = new[]
            {
                Tuple.Create(MIL.M_GREATER, new[] { 0, 0, 0, 1, 1 }),
                Tuple.Create(MIL.M_FIXED + MIL.M_GREATER, new[] { 0, 0, 0, 1, 1 }),
                Tuple.Create(MIL.M_COMPOSITE_MIN_FIXED, new[] { 0, 0, 0, 1, 1 }),
                Tuple.Create(MIL.M_LESS, new[] { 1, 1, 0, 0, 0 }),
                Tuple.Create(MIL.M_FIXED + MIL.M_GREATER_OR_EQUAL, new[] { 0, 0, 1, 1, 1 }),
                Tuple.Create(MIL.M_FIXED + MIL.M_LESS_OR_EQUAL, new[] { 1, 1, 1, 0, 0 }),
            };
            foreach (var e in expected)
            {
                MIL.MimBinarize(src, dst, e.Item1, 128, MIL.M_NULL);
                Assert.Equal(e.Item2, Values(dst));
            }
            // dst still holds the last mask, LESS_OR_EQUAL {1,1,1,0,0}. That gives a sum of 3, a
            // mean of (100 + 127 + 128) / 3, a minimum of 100 and a maximum of 128.
            int sum;
            double mean, min, max;
            aoiProcess.GetImageSum(dst, out sum);
            aoiProcess.GetImageMaskMean(src, dst, out mean);
            aoiProcess.GetImageMaskMinMax(src, dst, out min, out max);
            Assert.Equal(new double[] { 3, 355 / 3.0, 100, 128 }, new[] { sum, mean, min, max });
            // With an empty mask the minimum and maximum both come back 0.
            MIL.MbufClear(dst, 0);
            aoiProcess.GetImageMaskMinMax(src, dst, out min, out max);
            Assert.Equal(new double[] { 0, 0 }, new[] { min, max });

            // The two modes are 10 to 12 and 200 to 210, so any threshold from 12 to 199 separates
            // them.
            MIL_ID modes = Row(10, 10, 12, 200, 210, 205);
            int t = aoiProcess.DoMilAutoBinarize(modes);
            Assert.InRange(t, 12, 199);
            MIL.MbufFree(modes);
            MIL.MbufFree(dst);
            MIL.MbufFree(src);
        }

        /// <summary>
        /// Morphology repeats a 3x3 square with the window clipped at the border (masks do not erode
        /// from the image edge); arithmetic on masks; thinning leaves a one-pixel line.
        /// </summary>
        [Fact]
        public void MorphologyArithmeticAndThinning()
        {
            MIL_ID m = MilBuffer.AllocImage1(new Size(9, 9));
            MIL.MbufClear(m, 1);
            MIL_ID hole = MilBuffer.AllocImage1(new Size(9, 9));
            MIL_ID dot = MilBuffer.AttachROI(hole, new Rectangle(4, 4, 1, 1));
            MIL.MbufClear(dot, MIL.M_COLOR_WHITE);
            // The saturated subtraction clears only the centre pixel (4,4) of the all-ones mask.
            MIL.MimArith(m, hole, m, MIL.M_SUB + MIL.M_SATURATION);
            // Two passes of the 3x3 square grow the zero centre to 5x5. The border stays set
            // because the window is clipped there.
            MIL.MimErode(m, m, 2, MIL.M_BINARY);
            Assert.Equal(81 - 25, Values(m).Sum());
            // One dilation shrinks the zero region back to 3x3, leaving 81 - 9.
            MIL.MimDilate(m, m, 1, MIL.M_BINARY);
            Assert.Equal(81 - 9, Values(m).Sum());
            // ORing the dot back in and then inverting leaves just the 8-pixel ring. The ring
            // holds no full 3x3 block, so the opening that follows clears it.
            MIL.MimArith(m, hole, m, MIL.M_OR);
            MIL.MimArith(m, MIL.M_NULL, m, MIL.M_NOT);
            Assert.Equal(8, Values(m).Sum());
            MIL.MimOpen(m, m, 1, MIL.M_BINARY);
            Assert.Equal(0, Values(m).Sum());

            // A 7x3 bar is drawn on the now empty mask. Thinning must leave at most one pixel per
            // column, between 5 and 7 in all.
            MIL_ID bar = MilBuffer.AttachROI(m, new Rectangle(1, 3, 7, 3));
            MIL.MbufClear(bar, 1);
            MIL.MimClose(m, m, 1, MIL.M_BINARY);
            MIL.MimThin(m, m, -1, MIL.M_BINARY);
            int[] v = Values(m);
            for (int x = 0; x < 9; x++)
                Assert.InRange(v[x] + v[9 + x] + v[18 + x] + v[27 + x] + v[36 + x] + v[45 + x] + v[54 + x] + v[63 + x] + v[72 + x], 0, 1);
            Assert.InRange(v.Sum(), 5, 7);
            foreach (MIL_ID id in new[] { bar, dot, hole, m })
                MIL.MbufFree(id);
        }

        /// <summary>
        /// Job 19: FillPolygon fills including the boundary pixels, later contours cut holes, fractional
        /// and partly outside vertices are clipped, and a number colour reaches a 16-bit label image.
        /// Dots round to the nearest pixel, shifted by the M_BOX_X/Y offset.
        /// </summary>
        [Fact]
        public void FillPolygonIncludesTheBoundary()
        {
            // The fill includes the boundary, so corners (2,1) to (8,6) cover 7 columns by 6 rows.
            // The hole from (4,3) to (6,4) removes 3 by 2.
            MIL_ID m = MilBuffer.AllocImage1(new Size(12, 10));
            Point[] outer = { new Point(2, 1), new Point(8, 1), new Point(8, 6), new Point(2, 6) };
            Point[] hole = { new Point(4, 3), new Point(6, 3), new Point(6, 4), new Point(4, 4) };
            aoiProcess.FillPolygon(m, outer, true);
            Assert.Equal(7 * 6, Values(m).Sum());
            aoiProcess.FillPolygon(m, new[] { outer, hole }, true);
            Assert.Equal(7 * 6 - 3 * 2, Values(m).Sum());
            Assert.Equal(new[] { 1, 0, 1 }, new[] { Pixel(m, 8, 6), Pixel(m, 5, 4), Pixel(m, 2, 1) });

            MIL.MbufClear(m, 0);
            // The cut edge lies on x + y = 3.2. Pixels with x + y of 4 lie next to it and are not
            // asserted.
            aoiProcess.FillPolygon(m, new[] { new PointF(-3.5f, -2f), new PointF(5.2f, -2f), new PointF(-3.5f, 6.7f) }, MIL.M_COLOR_WHITE);
            for (int y = 0; y < 10; y++)
                for (int x = 0; x < 12; x++)
                    if (x + y <= 3 || x + y >= 5)
                        Assert.Equal(x + y <= 3 ? 1 : 0, Pixel(m, x, y));

            // 300 does not fit in 8 bits, so this shows a number colour is written unclipped into
            // a 16-bit buffer.
            MIL_ID label = MilBuffer.AllocImage16(new Size(12, 10));
            aoiProcess.FillPolygon(label, outer, 300.0);
            Assert.Equal(300, Pixel(label, 8, 6));

            MIL.MbufClear(m, 0);
            // (3.4, 2.6) rounds to pixel (3,3). With the box offsets, (12,21) lands at (2,1).
            MIL.MgraDot((MIL_ID)MIL.M_DEFAULT, m, 3.4, 2.6);
            MIL_ID gra = MIL.M_NULL;
            MIL.MgraAlloc(MIL.M_DEFAULT_HOST, ref gra);
            MIL.MgraControl(gra, MIL.M_BOX_X, 10);
            MIL.MgraControl(gra, MIL.M_BOX_Y, 20);
            MIL.MgraDot(gra, m, 12, 21);
            MIL.MgraFree(gra);
            Assert.Equal(new[] { 1, 1, 2 }, new[] { Pixel(m, 3, 3), Pixel(m, 2, 1), Values(m).Sum() });
            MIL.MbufFree(label);
            MIL.MbufFree(m);
        }

        /// <summary>
        /// Job 19: on a dark-to-bright step at x = 10, GetImageProfile samples it pixel by pixel and
        /// FindEdgeByIntensity puts the edge on the last dark pixel relative to the centre; a probe
        /// leaving the image fails. Unit conversions round half away from zero.
        /// </summary>
        [Fact]
        public unsafe void ProfileEdgeSearchAndUnits()
        {
            MIL_ID img = MilBuffer.AllocImage8(new Size(20, 5));
            MIL.MbufClear(img, 200);
            MIL_ID dark = MilBuffer.AttachROI(img, new Rectangle(0, 0, 10, 5));
            MIL.MbufClear(dark, MIL.M_COLOR_BLACK);
            var data = new MilImageData(img);
            // Sampling x from 2 to 16 gives 15 values: x 2 to 9 are dark and x 10 to 16 are
            // bright.
            float[] profile = aoiProcess.GetImageProfile(data, new PointF(2, 2), new PointF(16, 2));
            Assert.Equal(Enumerable.Repeat(0f, 8).Concat(Enumerable.Repeat(200f, 7)), profile);
            int edge;
            Assert.True(aoiProcess.FindEdgeByIntensity(data, new PointF(8, 2), new PointF(1, 0), out edge, aoiProcess.FindEdgeType.Black_to_White, 5, 2, 100));
            // From centre x 8, an offset of 1 is x 9, the last dark pixel.
            Assert.Equal(1, edge);
            Assert.False(aoiProcess.FindEdgeByIntensity(data, new PointF(1, 2), new PointF(1, 0), out edge, aoiProcess.FindEdgeType.Black_to_White, 5, 2, 100));
            MIL.MbufFree(dark);
            MIL.MbufFree(img);

            // These are static settings on aoiProcess, so they stay set after this test. Length 12
            // px × 5 µm gives 60. Area 10 px × 5 × 4 µm gives 200. Ratio 0.125 gives 12.5, which
            // rounds to 13. The inverse, 12 / 5, gives 2.4.
            aoiProcess.ResolutionXMM = 0.005;
            aoiProcess.ResolutionYMM = 0.004;
            Assert.Equal(new double[] { 60, 200, 13, 2.4 }, new[] { aoiProcess.pixel_to_um_length(12), aoiProcess.pixel_to_um_area(10),
                aoiProcess.ratio_to_percentage(0.125), aoiProcess.pixel_to_um_length_inv(12) });
        }

        /// <summary>
        /// Pixel is also used on the 1-bit masks and the 16-bit label image, so a single reader
        /// serves every depth.
        /// </summary>
        private static int Pixel(MIL_ID img, int x, int y)
        {
            return aoiProcess.GetImage8Value(img, new Point(x, y));
        }

        /// <summary>
        /// The image is a single row, so writing at offset i from Scan0 addresses pixel i directly.
        /// </summary>
        private static MIL_ID Row(params int[] values)
        {
            MIL_ID img = MilBuffer.AllocImage8(new Size(values.Length, 1));
            var data = new MilImageData(img);
            for (int i = 0; i < values.Length; i++)
                Marshal.WriteByte(data.Scan0, i, (byte)values[i]);
            return img;
        }

        private static MIL_ID Gradient(int w, int h)
        {
            MIL_ID img = MilBuffer.AllocImage8(new Size(w, h));
            var data = new MilImageData(img);
            for (int i = 0; i < w * h; i++)
                Marshal.WriteByte(data.Scan0, i, (byte)(i * 37 % 256));
            return img;
        }

        /// <summary>
        /// Pixels are read row-major into ints, which suits 1-bit, 8-bit and 16-bit buffers alike.
        /// </summary>
        private static int[] Values(MIL_ID img)
        {
            Size s = MilBuffer.GetImageSize(img);
            int[] v = new int[s.Width * s.Height];
            MIL.MbufGet2d(img, 0, 0, s.Width, s.Height, v);
            return v;
        }

        /// <summary>
        /// The R channel of GetPixel equals the gray level for the 8-bit gray images compared here.
        /// </summary>
        private static int[] Values(Bitmap bmp)
        {
            int[] v = new int[bmp.Width * bmp.Height];
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                    v[y * bmp.Width + x] = bmp.GetPixel(x, y).R;
            return v;
        }
    }
}
