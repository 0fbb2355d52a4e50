using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using AOIKernel;
using Matrox.MatroxImagingLibrary;
using mjMILUtility;
using Xunit;

namespace AOIKernel.Tests
{
    /// <summary>
    /// Blob analysis as aoiProcess.DoBlob runs it for inspection and learning, on images the test paints.
    /// </summary>
    public class BlobTests
    {
        private static unsafe MIL_ID Paint(MIL_ID img, Func<int, int, int> value)
        {
            MilImageData data = new MilImageData(img);
            for (int y = 0; y < data.Height; y++)
            {
                byte* row = (byte*)data.Scan0 + y * data.Stride;
                for (int x = 0; x < data.Width; x++)
                {
                    int v = value(x, y);
                    if (data.Stride >= 2 * data.Width)
                        ((ushort*)row)[x] = (ushort)v;
                    else
                        row[x] = (byte)v;
                }
            }
            return img;
        }

        private static double Shoelace(PointF[] c)
        {
            double s = 0;
            for (int i = 0; i + 1 < c.Length; i++)
                s += c[i].X * c[i + 1].Y - c[i + 1].X * c[i].Y;
            return s;
        }

        private static bool InDisc(int x, int y)
        {
            return (x - 40) * (x - 40) + (y - 40) * (y - 40) <= 20 * 20;
        }

        // A disc (r 20), a bar 80 x 8, a 20 x 20 square with a one-pixel hole above a 6 x 6 hole,
        // and two diagonal pixels; the 8-bit image is not binarized, any non-zero value is a blob pixel.
        private static int Shapes(int x, int y)
        {
            if (x >= 100 && x < 180 && y >= 5 && y < 13) return 255;
            if (InDisc(x, y)) return 7;
            bool square = x >= 100 && x < 120 && y >= 40 && y < 60;
            bool hole = (x == 104 && y == 43) || (x >= 110 && x < 116 && y >= 48 && y < 54);
            if (square && !hole) return 200;
            return (x == 10 && y == 90) || (x == 11 && y == 91) ? 1 : 0;
        }

        [Fact]
        public void DoBlobMeasuresAndTracesEveryBlob()
        {
            MIL_ID img = Paint(MilBuffer.AllocImage8(new Size(200, 100)), Shapes);
            List<aoiBlobItem> blobs = aoiProcess.DoBlob(img, true);
            MIL.MbufFree(img);

            // Raster order of each blob's first pixel: bar (row 5), disc (row 20), square (row 40), pair (row 90).
            Assert.Equal(4, blobs.Count);
            aoiBlobItem bar = blobs[0], disc = blobs[1], square = blobs[2], pair = blobs[3];
            int disc_area = Enumerable.Range(0, 100).Sum(y => Enumerable.Range(0, 100).Count(x => InDisc(x, y)));
            Assert.Equal(new double[] { 640, disc_area, 400 - 37, 2 }, blobs.Select(b => b.Area));
            Assert.Equal(new Rectangle(100, 5, 80, 8), bar.BoundingBox);
            Assert.Equal(new Rectangle(20, 20, 41, 41), disc.BoundingBox);
            Assert.Equal(new Rectangle(10, 90, 2, 2), pair.BoundingBox);
            Assert.Equal(new PointF(139.5f, 8.5f), bar.Centroid);
            Assert.Equal(new PointF(40, 40), disc.Centroid);

            // Compactness: a disc stays under the Circle limit 1.2, a bar is far above; Feret by pixel corners.
            Assert.InRange(disc.Compactness, 1.0, 1.2);
            Assert.InRange(bar.Compactness, 2.0, 10);
            Assert.Equal(8, bar.Breadth, 6);
            Assert.Equal(10, bar.Elongation, 6);
            Assert.InRange(disc.Breadth, 40, 41);
            Assert.InRange(disc.Elongation, 1, 1.05);

            // Chains: outer first and clockwise on screen (positive sum), then the holes in raster order,
            // counter-clockwise; every contour closed; points are border-pixel centres.
            Assert.Equal(3, square.Contours.Length);
            Assert.All(square.Contours, c => Assert.Equal(c[0], c[c.Length - 1]));
            Assert.True(Shoelace(square.Contours[0]) > 0);
            Assert.Equal(new RectangleF(100, 40, 19, 19), RectangleF.FromLTRB(square.Contours[0].Min(p => p.X),
                square.Contours[0].Min(p => p.Y), square.Contours[0].Max(p => p.X), square.Contours[0].Max(p => p.Y)));
            Assert.Equal(new[] { new PointF(104, 42), new PointF(103, 43), new PointF(104, 44), new PointF(105, 43), new PointF(104, 42) },
                square.Contours[1]);
            Assert.True(Shoelace(square.Contours[2]) < 0);
            Assert.Equal(6 * 4 + 1, square.Contours[2].Length);
            Assert.Equal(new[] { new PointF(10, 90), new PointF(11, 91), new PointF(10, 90) }, pair.Contours[0]);
            Assert.Single(disc.Contours);
        }

        /// <summary>
        /// DoMilBlob lays the tiles side by side less the overlap, cuts a tile that reaches past the region
        /// (issue 11), and drops blobs under the area threshold.
        /// </summary>
        [Fact]
        public void DoMilBlobJoinsTilesAndCutsThemToTheRegion()
        {
            // Two 10 x 6 tiles, overlap 2: the second starts at x 8 and reaches x 17, past the 15 px region.
            MIL_ID left = Paint(MilBuffer.AllocImage8(new Size(10, 6)), (x, y) => x == 1 && y == 1 ? 255 : 0);
            MIL_ID right = Paint(MilBuffer.AllocImage8(new Size(10, 6)), (x, y) => (x >= 1 && x < 4 || x >= 5) && y >= 2 && y < 4 ? 255 : 0);
            BitmapData[,] tiles = new BitmapData[2, 1];
            for (int i = 0; i < 2; i++)
            {
                MilImageData data = new MilImageData(i == 0 ? left : right);
                tiles[i, 0] = new BitmapData { Width = data.Width, Height = data.Height, Stride = data.Stride, Scan0 = data.Scan0 };
            }
            List<aoiBlobItem> blobs = aoiProcess.DoMilBlob(tiles, 2, 1, 2, new Size(15, 6), true, 128, 2);
            MIL.MbufFree(left);
            MIL.MbufFree(right);

            // The second tile's bar at x 13..17 keeps its part inside, x 13..14; the lone pixel is under the threshold.
            Assert.Equal(new[] { new Rectangle(9, 2, 3, 2), new Rectangle(13, 2, 2, 2) }, blobs.Select(b => b.BoundingBox));
        }

        [Fact]
        public void DoBlobWithLabelImageFlagsBlobsOverTwoCircuits()
        {
            // Blob A spans circuits 86 and 87; the L-shaped blob B lies on 86 only, though its box
            // also holds blob C, which lies on 87. Labels must pass the caller's fixed level 85.
            Func<int, int, bool> a = (x, y) => x >= 20 && x < 40 && y >= 2 && y < 8;
            Func<int, int, bool> b = (x, y) => x >= 2 && x <= 20 && y >= 12 && y <= 30 && (x <= 4 || y >= 28);
            Func<int, int, bool> c = (x, y) => x >= 10 && x < 15 && y >= 15 && y < 20;
            MIL_ID img = Paint(MilBuffer.AllocImage1(new Size(60, 40)), (x, y) => a(x, y) || b(x, y) || c(x, y) ? 1 : 0);
            MIL_ID labels = Paint(MilBuffer.AllocImage16(new Size(60, 40)), (x, y) => x < 30 && !c(x, y) ? 86 : 87);
            List<aoiBlobItem> blobs = aoiProcess.DoBlob(img, true, labels);
            MIL.MbufFree(img);
            MIL.MbufFree(labels);

            Assert.Equal(new[] { true, false, false }, blobs.Select(blob => blob.IsMultiValue));
        }
    }
}
