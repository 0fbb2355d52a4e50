// Tests of the pattern-matching replacement: Mpat search (position, score, acceptance, spacing, region) and Mmod on an Mpat model.
using System;
using System.Diagnostics;
using Matrox.MatroxImagingLibrary;
using Xunit;

namespace AOIKernel.Tests
{
    public class PatternMatchTests
    {
        private const int Fid = 64;

        /// <summary>
        /// An 8-bit buffer of noise around 100, registered as a MIL buffer.
        /// </summary>
        private static unsafe MIL_ID Noise(int w, int h, int seed, out MilBuf buf)
        {
            buf = MilBuf.Alloc(w, h, 8);
            Random rnd = new Random(seed);
            for (int y = 0; y < h; y++)
            {
                byte* row = buf.Row(y);
                for (int x = 0; x < w; x++)
                    row[x] = (byte)rnd.Next(80, 121);
            }
            return MilObjects.Add(buf);
        }

        /// <summary>
        /// A Fid x Fid fiducial with its top-left at (x0, y0): a ring, a cross and a corner dot on a dark square.
        /// Without the cross it is a weaker match of itself.
        /// </summary>
        private static void DrawFiducial(MilBuf buf, int x0, int y0, bool cross = true)
        {
            for (int y = 0; y < Fid; y++)
            {
                for (int x = 0; x < Fid; x++)
                {
                    double d = Math.Sqrt((x - 31.5) * (x - 31.5) + (y - 31.5) * (y - 31.5));
                    bool on = (d > 18 && d < 26) || (cross && (Math.Abs(x - 31.5) < 3 || Math.Abs(y - 31.5) < 3) && d < 18)
                        || (x >= 52 && y >= 4 && x < 60 && y < 12);
                    buf.Set(x0 + x, y0 + y, on ? 220 : 40);
                }
            }
        }

        private static MIL_ID Model(MIL_ID image, long x, long y)
        {
            MIL_ID model = MIL.M_NULL;
            MIL.MpatAllocModel(MIL.M_DEFAULT_HOST, image, x, y, Fid, Fid, MIL.M_NORMALIZED, ref model);
            MIL.MpatSetNumber(model, MIL.M_ALL);
            MIL.MpatPreprocModel(image, model, MIL.M_DEFAULT);
            return model;
        }

        private static double[][] Find(MIL_ID image, MIL_ID model)
        {
            MIL_ID result = MIL.M_NULL;
            MIL.MpatAllocResult(MIL.M_DEFAULT_HOST, MIL.M_DEFAULT, ref result);
            MIL.MpatFindModel(image, model, result);
            int n = (int)MIL.MpatGetNumber(result, MIL.M_NULL);
            double[][] r = { new double[n], new double[n], new double[n] };
            MIL.MpatGetResult(result, MIL.M_POSITION_X, r[0]);
            MIL.MpatGetResult(result, MIL.M_POSITION_Y, r[1]);
            MIL.MpatGetResult(result, MIL.M_SCORE, r[2]);
            MIL.MpatFree(result);
            return r;
        }

        [Fact]
        public void FindsTheModelWhereItIsAndNowhereElseFastInALargeImage()
        {
            MilBuf src, big, other;
            MIL_ID src_id = Noise(150, 120, 1, out src);
            DrawFiducial(src, 30, 20);
            // Set up as aoiPrepare does; the model keeps its own copy of the pixels.
            MIL_ID model = Model(src_id, 30, 20);
            MIL.MpatSetAcceptance(model, 70d);
            MIL.MpatSetCertainty(model, 80d);
            MIL.MpatSetSearchParameter(model, MIL.M_FAST_FIND, MIL.M_ENABLE);
            MIL.MpatSetAngle(model, MIL.M_SEARCH_ANGLE_MODE, MIL.M_ENABLE);
            MIL.MpatSetAngle(model, MIL.M_SEARCH_ANGLE_DELTA_NEG, 10);
            MIL.MpatSetAngle(model, MIL.M_SEARCH_ANGLE_DELTA_POS, 10);
            DrawFiducial(src, 30, 20, false);

            MIL_ID big_id = Noise(4100, 4100, 2, out big);
            DrawFiducial(big, 2345, 1234);
            MIL.MpatSetPosition(model, 50, 50, 4000, 4000);
            Stopwatch watch = Stopwatch.StartNew();
            double[][] r = Find(big_id, model);
            watch.Stop();
            Assert.True(watch.ElapsedMilliseconds < 3000, "search took " + watch.ElapsedMilliseconds + " ms");
            Assert.Single(r[0]);
            Assert.Equal(2345 + 32, r[0][0]);
            Assert.Equal(1234 + 32, r[1][0]);
            Assert.True(r[2][0] > 99.9);

            MIL_ID other_id = Noise(400, 300, 3, out other);
            MIL.MpatSetPosition(model, 0, 0, 400, 300);
            Assert.Empty(Find(other_id, model)[0]);
            MIL.MpatFree(model);
            big.Free();
        }

        [Fact]
        public void AcceptanceSpacingAndNumberChooseTheOccurrences()
        {
            MilBuf img;
            MIL_ID img_id = Noise(500, 300, 4, out img);
            DrawFiducial(img, 20, 30);
            DrawFiducial(img, 20 + Fid + 16, 30);
            DrawFiducial(img, 300, 200, false);
            MIL_ID model = Model(img_id, 20, 30);

            // Default spacing (half the model): the two exact copies 80 px apart are two occurrences.
            MIL.MpatSetAcceptance(model, 70);
            double[][] r = Find(img_id, model);
            Assert.Equal(new double[] { 52, 132 }, r[0]);
            Assert.Equal(new double[] { 62, 62 }, r[1]);
            // Spacing 100 keeps only one of them; a lower acceptance adds the weaker copy, scored last.
            MIL.MpatSetSearchParameter(model, MIL.M_MIN_SPACING_X, 100);
            MIL.MpatSetSearchParameter(model, MIL.M_MIN_SPACING_Y, 100);
            MIL.MpatSetAcceptance(model, 20);
            r = Find(img_id, model);
            Assert.Equal(new double[] { 52, 332 }, r[0]);
            Assert.Equal(new double[] { 62, 232 }, r[1]);
            Assert.True(r[2][0] > 99.9 && r[2][1] < 70 && r[2][1] >= 20, "scores " + r[2][0] + ", " + r[2][1]);
            MIL.MpatSetNumber(model, 1);
            Assert.Single(Find(img_id, model)[0]);
            MIL.MpatFree(model);
        }

        [Fact]
        public void OnlyWholeModelsInsideTheRegionCount()
        {
            MilBuf img;
            MIL_ID img_id = Noise(400, 300, 5, out img);
            DrawFiducial(img, 100, 100);
            DrawFiducial(img, 250, 100, false);
            MIL_ID model = Model(img_id, 100, 100);
            MIL.MpatSetAcceptance(model, 20);

            // A region one pixel short of the exact copy: it is not reported, only windows wholly inside are.
            MIL.MpatSetPosition(model, 101, 50, 300, 200);
            double[][] r = Find(img_id, model);
            Assert.DoesNotContain(132.0, r[0]);
            Assert.Contains(282.0, r[0]);
            Assert.True(r[2][0] < 99, "score " + r[2][0]);
            // The region is clipped to the image; one smaller than the model finds nothing.
            MIL.MpatSetPosition(model, 90, 90, 1000, 1000);
            Assert.Equal(2, Find(img_id, model)[0].Length);
            MIL.MpatSetPosition(model, 100, 100, Fid - 1, Fid);
            Assert.Empty(Find(img_id, model)[0]);
            MIL.MpatSetPosition(model, 380, 100, 100, 100);
            Assert.Empty(Find(img_id, model)[0]);
            MIL.MpatFree(model);
        }

        [Fact]
        public void MmodFindSearchesTheWholeImageItIsGiven()
        {
            MilBuf img;
            MIL_ID img_id = Noise(400, 300, 6, out img);
            DrawFiducial(img, 200, 150);
            MIL_ID model = Model(img_id, 200, 150);
            MIL.MpatSetPosition(model, 0, 0, 10, 10);
            // PatternMatch2 searches a child of the search area and reads positions relative to it.
            MIL_ID child = MilObjects.Add(img.Child(new System.Drawing.Rectangle(150, 100, 200, 150)));
            MIL_ID result = MIL.M_NULL;
            MIL.MmodAllocResult(MIL.M_DEFAULT_HOST, MIL.M_DEFAULT, ref result);
            MIL.MmodFind(model, child, result);
            MIL_INT n = 0;
            MIL.MmodGetResult(result, MIL.M_DEFAULT, MIL.M_NUMBER + MIL.M_TYPE_MIL_INT, ref n);
            double[] x = new double[1], y = new double[1], s = new double[1];
            MIL.MmodGetResult(result, MIL.M_DEFAULT, MIL.M_POSITION_X, x);
            MIL.MmodGetResult(result, MIL.M_DEFAULT, MIL.M_POSITION_Y, y);
            MIL.MmodGetResult(result, MIL.M_DEFAULT, MIL.M_SCORE, s);
            Assert.Equal(1L, (long)n);
            Assert.Equal(new[] { 82.0, 82.0 }, new[] { x[0], y[0] });
            Assert.True(s[0] > 99.9);
        }
    }
}
