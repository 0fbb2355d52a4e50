using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Matrox.MatroxImagingLibrary;
using mjMILUtility;
using mjUtility.FS;
using Xunit;

namespace AOIKernel.Tests
{
    /// <summary>
    /// Recipe building (jobs 8-11) from the drawn CAM folder of CamSample, through the kernel calls that
    /// aoiWorker.SetNewRecipe chains, on an offline kernel.
    /// </summary>
    public class LearnTests
    {
        private static aoiKernel Kernel(TestFolder dir)
        {
            File.WriteAllText(dir.File("Setting.ini"), "[Kernel]\nOnline=0\nDebug=0\nThreadNum=1\nFrameSize=1024,512\n"
                + "FrameReverseY=0\nFrameBorderSize=0\nResolutionXMM=0.01\nResolutionYMM=0.01\nFrameMaxXNum=2\nFrameMaxYNum=2\n");
            aoiKernel kernel = new aoiKernel();
            Assert.True(kernel.Initial(dir.File("Setting.ini")));
            kernel.LinkRecipe(new aoiRecipe());
            return kernel;
        }

        /// <summary>
        /// The SetNewRecipe chain: InitialRecipe, InitialCAMData, InitialInspectParam (no file: defaults), LearnRecipe.
        /// </summary>
        internal static aoiKernel Learn(TestFolder dir, Action<aoiProcessParam> tune = null)
        {
            aoiKernel kernel = Kernel(dir);
            if (tune != null) tune(kernel.ProcParam);
            CamSample.Write(dir.File("CAM"), "Sample");
            kernel.InitialRecipe("Sample", 8, 6, 1);
            Assert.True(kernel.InitialCAMData(dir.File("CAM\\Sample"), "Sample"));
            kernel.InitialInspectParam(dir.File("Info\\aoiInspectParam.ini"));
            Assert.True(aoiLearn.LearnRecipe(kernel.Recipe, kernel.ProcParam, kernel.Debug, dir.File("Debug\\Learn")));
            return kernel;
        }

        /// <summary>
        /// A horizontal check item at height y whose check width is within 3 px of width.
        /// </summary>
        private static bool Near(aoiLineCheckItem item, float y, double width)
        {
            return Math.Abs(item.PointStart.Y - y) <= 2 && Math.Abs(item.PointEnd.Y - y) <= 2 && Math.Abs(item.PointEnd.X - item.PointStart.X) >= 20
                && Math.Abs(item.CheckWidth - width) <= 3;
        }

        private static byte[] Pixels(MIL_ID image)
        {
            MilImageData data = new MilImageData(image);
            byte[] pixels = new byte[data.Width * data.Height];
            for (int y = 0; y < data.Height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * data.Width, data.Width);
            }
            return pixels;
        }

        [Fact]
        public void LearnRecipe_LearnsCircuitsEdgesAndLineChecksOfTheDrawnPiece()
        {
            using (TestFolder dir = new TestFolder())
            {
                aoiRecipe r = Learn(dir).Recipe;
                Assert.Equal(new Size(300, 200), r.PieceSize);
                Assert.Equal(new Rectangle(50, 100, 300, 200), r.PanelBasePieceRoi);
                Assert.Equal(new[] { "0,0", "1,0", "0,1", "1,1" }, r.PieceAry.Select(p => p.PieceXID + "," + p.PieceYID));

                // Copper: the two lines are Thin, the pad Pad, the disc Circle; the lines cut the base in three.
                Assert.Equal(2, r.PieceCircuitItems.Count(c => c.CircuitType == aoiCircuitType.Thin));
                Assert.Equal(CamSample.Pad, Assert.Single(r.PieceCircuitItems, c => c.CircuitType == aoiCircuitType.Pad).BoundingBox);
                Assert.Single(r.PieceCircuitItems, c => c.CircuitType == aoiCircuitType.Circle);
                Assert.Equal(3, r.PieceBaseItems.Count(c => c.CircuitType == aoiCircuitType.Base));
                aoiCircuitItem ignore = Assert.Single(r.PieceIgnoreItems);
                Assert.Equal(aoiCircuitType.Ignore, ignore.CircuitType);
                Assert.Equal(CamSample.Ignore, ignore.BoundingBox);

                // Edges: the long line sides (the 19 px ends are dropped), the four pad sides with the pad's place
                // among the Thin/Ground/Pad items as PadID, right-angle corners InferiorMidium; the disc gives none.
                Assert.Equal(4, r.PieceEdgeItems.Count(e => e.EdgeType == aoiEdgeType.Thin && e.PadID == -1 && e.Length > 250));
                List<aoiEdgeItem> pad_edges = r.PieceEdgeItems.Where(e => e.EdgeType == aoiEdgeType.Pad).ToList();
                Assert.Equal(4, pad_edges.Count);
                int corner = (int)aoiEndPointType.InferiorMidium;
                Assert.All(pad_edges, e => Assert.Equal(new[] { 2, corner, corner }, new[] { e.PadID, (int)e.EndPointTypeStart, (int)e.EndPointTypeEnd }));
                Assert.All(r.PieceEdgeItems, e => Assert.True(e.Length >= 20));

                // Width checks along both line centres, spacing checks in the 60 px gap and the 30 px gap above the
                // pad; that gap ends with the pad, so its ends are marked Alarm.
                Assert.Contains(r.PieceLineWidthItems, l => Near(l, 29.5f, 20));
                Assert.Contains(r.PieceLineWidthItems, l => Near(l, 109.5f, 20));
                Assert.Contains(r.PieceLineDistItems, l => Near(l, 69.5f, 60));
                List<aoiLineCheckItem> pad_gap = r.PieceLineDistItems.Where(l => Near(l, 134.5f, 30)).ToList();
                Assert.NotEmpty(pad_gap);
                Assert.All(pad_gap, l => Assert.Equal(new[] { aoiEndPointType.Alarm, aoiEndPointType.Alarm }, new[] { l.EndPointTypeStart, l.EndPointTypeEnd }));

                Assert.Equal(new Size(300, 200), r.PieceImage.Size);
                Assert.Equal(255, Pixels(r.MILPieceImage8)[30 * 300 + 150]);
            }
        }

        [Fact]
        public void InitialCAMData_MissingMap_FalseWithLastError()
        {
            using (TestFolder dir = new TestFolder())
            {
                aoiKernel kernel = Kernel(dir);
                kernel.InitialRecipe("None", 8, 6, 1);
                Assert.False(kernel.InitialCAMData(dir.File("CAM\\None"), "None"));
                Assert.Equal("PanelMap档案遗失", kernel.LastError);
                // No pieces: learning refuses, as SetNewRecipe's non-short-circuit chain runs it anyway.
                Assert.False(aoiLearn.LearnRecipe(kernel.Recipe, kernel.ProcParam, false, dir.File("Debug")));

                CamSample.Write(dir.File("CAM"), "Sample");
                File.Delete(dir.File("CAM\\Sample\\PcsMap.txt"));
                Assert.False(kernel.InitialCAMData(dir.File("CAM\\Sample"), "Sample"));
                Assert.Equal("PcsMap档案遗失", kernel.LastError);
            }
        }

        /// <summary>
        /// Issue 6 item 1: the spacing pass probes past each check line's ends within the spacing limits. With
        /// the width limits (here max 40 px) the 60 px gap would measure about 37 px there and both ends would
        /// be marked Alarm; the gap runs on past the ends, so they are Normal.
        /// </summary>
        [Fact]
        public void LearnRecipe_SpacingLineEndsUseTheSpacingLimits()
        {
            using (TestFolder dir = new TestFolder())
            {
                aoiRecipe r = Learn(dir, p => p.LineWidthMaxWidth = 40).Recipe;
                Assert.Contains(r.PieceLineWidthItems, l => Near(l, 29.5f, 20));
                List<aoiLineCheckItem> gap = r.PieceLineDistItems.Where(l => Near(l, 69.5f, 60)).ToList();
                Assert.NotEmpty(gap);
                Assert.All(gap, l => Assert.Equal(new[] { aoiEndPointType.Normal, aoiEndPointType.Normal }, new[] { l.EndPointTypeStart, l.EndPointTypeEnd }));
            }
        }

        /// <summary>
        /// Issue 11: a width sample that meets no edge within half of LineWidthMaxWidth on a side is rejected.
        /// With a limit of 20 px the 20 px lines end just past the 10 px probed from their centre lines, so no
        /// width check is learned.
        /// </summary>
        [Fact]
        public void LearnRecipe_WidthSampleWithoutAnEdgeIsRejected()
        {
            using (TestFolder dir = new TestFolder())
            {
                Assert.Empty(Learn(dir, p => p.LineWidthMaxWidth = 20).Recipe.PieceLineWidthItems);
            }
        }

        [Fact]
        public void LearnStrip_PacksColumnsIntoFrameWideStrips()
        {
            using (TestFolder dir = new TestFolder())
            {
                aoiKernel kernel = Learn(dir, p => { p.PanelSearchRange = 50; p.UnitSplitOverlap = 20; });
                aoiRecipe r = kernel.Recipe;
                Assert.True(aoiLearn.LearnStrip(r, kernel.ProcParam));
                // Both columns (x 50..699, +-50) fit one 1024 px frame centred at x 375; 600 px take two 512 px frames.
                Assert.Equal(new[] { 1, 2 }, new[] { r.FrameNumX, r.FrameNumY });
                Assert.Equal(new Rectangle(0, 0, 1024, 1024), r.PanelRoi);
                aoiStripData strip = Assert.Single(r.StripList);
                Assert.Equal(-1.37, strip.PositionXMM, 3);
                Assert.Equal(new[] { 0, 1, 2, 3 }, strip.StripPieceAry.Select(p => p.StripPieceID));
                Assert.Equal(new[] { new Point(187, 100), new Point(537, 100), new Point(187, 350), new Point(537, 350) }, strip.StripPieceAry.Select(p => p.StripPiecePosition));
                Assert.All(strip.StripPieceAry, p => Assert.Equal(new[] { new Rectangle(0, 0, 300, 200), new Rectangle(0, 0, 300, 200) }, new[] { p.PieceRegionRoi, p.PieceRegionFullRoi }));

                // A 320 px frame cannot hold one column with its margins: each column gets two strips, at 1/4
                // and 3/4 of its width, and the second region starts UnitSplitOverlap px before the first ends.
                r.FrameSize = new Size(320, 512);
                aoiLearn.LearnStrip(r, kernel.ProcParam);
                Assert.Equal(4, r.FrameNumX);
                Assert.Equal(new[] { 0, 0, 1, 1 }, r.StripList.Select(s => s.StripPieceAry[0].PieceXID));
                aoiStripPieceData first = r.StripList[0].StripPieceAry[0], second = r.StripList[1].StripPieceAry[0];
                Assert.Equal(new[] { 0, 0 }, new[] { first.PieceID, second.PieceID });
                Assert.Equal(new Rectangle(0, 0, 185, 200), first.PieceRegionRoi);
                Assert.Equal(new Rectangle(115, 0, 185, 200), second.PieceRegionFullRoi);
                Assert.Equal(new Rectangle(165, 0, 135, 200), second.PieceRegionRoi);
            }
        }

        /// <summary>
        /// Issue 11: a piece turned by 90 degrees takes its turned footprint (200 x 300 px) as its strip region.
        /// </summary>
        [Fact]
        public void LearnStrip_TurnedPieceRegionIsItsTurnedFootprint()
        {
            using (TestFolder dir = new TestFolder())
            {
                aoiKernel kernel = Kernel(dir);
                CamSample.Write(dir.File("CAM"), "Sample");
                // Piece 1 turned about its centre: a 2 x 3 mm box at (4.5, 0.5) mm.
                string map = dir.File("CAM\\Sample\\PcsMap.txt");
                File.WriteAllText(map, File.ReadAllText(map).Replace("1=4,1", "1=4.5,0.5").Replace("0=0\n1=0", "0=0\n1=90"));
                kernel.InitialRecipe("Sample", 8, 6, 1);
                Assert.True(kernel.InitialCAMData(dir.File("CAM\\Sample"), "Sample"));
                Assert.True(aoiLearn.LearnRecipe(kernel.Recipe, kernel.ProcParam, false, dir.File("Debug")));
                kernel.ProcParam.PanelSearchRange = 50;
                Assert.True(aoiLearn.LearnStrip(kernel.Recipe, kernel.ProcParam));
                aoiStripPieceData turned = Assert.Single(kernel.Recipe.StripList).StripPieceAry.Single(p => p.PieceID == 1);
                Assert.Equal(new[] { new Rectangle(0, 0, 200, 300), new Rectangle(0, 0, 200, 300) }, new[] { turned.PieceRegionRoi, turned.PieceRegionFullRoi });
            }
        }

        [Fact]
        public void LearnMatchItem_CutsAnInvertedImageAndContoursPerRoi()
        {
            using (TestFolder dir = new TestFolder())
            {
                aoiKernel kernel = Learn(dir);
                aoiRecipe r = kernel.Recipe;
                List<Rectangle> rois = new List<Rectangle> { new Rectangle(30, 140, 80, 50), new Rectangle(205, 140, 50, 50), new Rectangle(100, 10, 40, 120) };
                r.SetPieceMatchRois(rois);
                Assert.True(aoiLearn.LearnMatchItem(r, kernel.ProcParam));

                Assert.Equal(rois, r.GetPieceMatchRois());
                // Pad, disc, and the pieces of both lines.
                Assert.Equal(new[] { 1, 1, 2 }, r.PieceMatchItems.Select(m => m.ContoursList.Count));
                for (int i = 0; i < rois.Count; i++)
                {
                    aoiPieceMatchItem item = r.PieceMatchItems[i];
                    Assert.Equal(i, item.Index);
                    Rectangle roi = rois[i];
                    byte[] expected = new byte[roi.Width * roi.Height];
                    for (int k = 0; k < expected.Length; k++)
                    {
                        expected[k] = (byte)(CamSample.IsCopper(roi.X + k % roi.Width, roi.Y + k / roi.Width) ? 0 : 255);
                    }
                    Assert.Equal(expected, Pixels(item.MilMatchImage8));
                }
                // The pad's outline in ROI coordinates.
                PointF[] pad = r.PieceMatchItems[0].ContoursList[0][0];
                Assert.Equal(new[] { 10f, 69f, 10f, 39f }, new[] { pad.Min(p => p.X), pad.Max(p => p.X), pad.Min(p => p.Y), pad.Max(p => p.Y) });
            }
        }

        private static string Describe(aoiRecipe r)
        {
            Func<PointF, string> pt = p => p.X.ToString("F2") + "," + p.Y.ToString("F2");
            Func<PointF[][], string> shapes = cs => string.Join("|", cs.Select(c => string.Join(";", c.Select(pt))));
            StringBuilder s = new StringBuilder();
            s.AppendLine(string.Join(" ", r.Name, r.CAMName, r.PieceSize, r.PanelBasePieceRoi, r.PieceNumX, r.PieceNumY, r.FrameNumX, r.FrameNumY, r.PanelRoi));
            s.AppendLine(string.Join(" ", r.PieceAry.Select(p => string.Join(",", p.PieceID, p.PieceXID, p.PieceYID, p.PanelPieceRoi, p.PieceAngle))));
            foreach (aoiStripData st in r.StripList)
            {
                s.AppendLine(st.XID + " " + st.PositionXMM.ToString("F3") + " " + string.Join(" ", st.StripPieceAry.Select(p => string.Join(",",
                    p.PieceID, p.PieceXID, p.PieceYID, p.StripPieceID, p.StripPiecePosition, p.PieceRegionRoi, p.PieceRegionFullRoi))));
            }
            foreach (aoiCircuitItem c in r.PieceCircuitItems.Concat(r.PieceBaseItems).Concat(r.PieceIgnoreItems))
            {
                s.AppendLine(string.Join(" ", c.Index, c.CircuitType, pt(c.Centroid), c.Area, c.BoundingBox, shapes(c.Contours)));
            }
            foreach (aoiEdgeItem e in r.PieceEdgeItems)
            {
                s.AppendLine(string.Join(" ", e.ID, e.PadID, e.EdgeType, pt(e.PointStart), pt(e.PointEnd), e.EndPointTypeStart, e.EndPointTypeEnd));
            }
            foreach (aoiLineCheckItem l in r.PieceLineWidthItems.Concat(r.PieceLineDistItems))
            {
                s.AppendLine(string.Join(" ", l.ID, pt(l.PointStart), pt(l.PointEnd), l.EndPointTypeStart, l.EndPointTypeEnd,
                    l.CheckWidth.ToString("F2"), l.CheckWidthStart.ToString("F2"), l.CheckWidthEnd.ToString("F2")));
            }
            s.AppendLine(Convert.ToBase64String(Pixels(r.MILPieceImage8)));
            foreach (aoiPieceMatchItem m in r.PieceMatchItems)
            {
                s.AppendLine(string.Join(" ", m.Index, m.PieceRoi, string.Join("/", m.ContoursList.Select(shapes)), Convert.ToBase64String(Pixels(m.MilMatchImage8))));
            }
            return s.ToString();
        }

        [Fact]
        public void Save_ThenLoad_GivesTheSameRecipe()
        {
            using (TestFolder dir = new TestFolder())
            {
                aoiKernel kernel = Learn(dir, p => { p.PanelSearchRange = 50; p.UnitSplitOverlap = 20; });
                aoiRecipe r = kernel.Recipe;
                aoiLearn.LearnStrip(r, kernel.ProcParam);
                r.SetPieceMatchRois(new List<Rectangle> { new Rectangle(30, 140, 80, 50), new Rectangle(100, 10, 40, 120) });
                aoiLearn.LearnMatchItem(r, kernel.ProcParam);
                Assert.NotEmpty(r.StripList);
                Assert.NotEmpty(r.PieceLineDistItems);
                r.InspectParam.SearchRange = 40;

                // As SetNewRecipe and SaveRecipe: the CAM folder is copied into the recipe folder, then saved.
                string path = dir.File("Recipe\\Sample");
                FileSystem.CopyDirectory(dir.File("CAM\\Sample"), path);
                Assert.True(r.Save(path, false));
                aoiRecipe back = new aoiRecipe();
                Assert.True(back.Load(path, true), back.LastError);
                Assert.Equal(Describe(r), Describe(back));
                Assert.Equal(40.0, back.InspectParam.SearchRange);

                // A part file that cannot be written (here a folder stands in its place) makes Save answer false.
                File.Delete(dir.File("Recipe\\Sample\\aoiLineDist.ini"));
                Directory.CreateDirectory(dir.File("Recipe\\Sample\\aoiLineDist.ini"));
                Assert.False(r.Save(path, false));
            }
        }

        [Fact]
        public void Load_MissingRecipe_FalseWithLastError()
        {
            using (TestFolder dir = new TestFolder())
            {
                aoiRecipe r = new aoiRecipe();
                Assert.False(r.Load(dir.File("Recipe\\None"), true));
                Assert.StartsWith("料号基本资讯读取异常", r.LastError);
            }
        }
    }
}
