using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Matrox.MatroxImagingLibrary;
using mjMILUtility;
using mjUtility.IniF;
using Xunit;

namespace AOIKernel.Tests
{
    /// <summary>
    /// Preparing a learned recipe for inspection (job 12) and counting and dumping a panel result (job 14),
    /// on the CamSample recipe learned by an offline kernel: one strip, 2 x 2 pieces of 300 x 200 px whose
    /// strip positions are (187,100), (537,100), (187,350), (537,350).
    /// </summary>
    public class PrepareTests
    {
        private static readonly Rectangle[] MatchRois = { new Rectangle(30, 140, 80, 50), new Rectangle(205, 140, 50, 50), new Rectangle(100, 10, 40, 120) };

        /// <summary>
        /// The learned recipe with its strips (and match items if asked), prepared into kernel.ProcPanel.
        /// </summary>
        private static aoiKernel Prepared(TestFolder dir, bool match)
        {
            aoiKernel kernel = LearnTests.Learn(dir, p => { p.PanelSearchRange = 50; p.UnitSplitOverlap = 20; });
            aoiRecipe r = kernel.Recipe;
            Assert.True(aoiLearn.LearnStrip(r, kernel.ProcParam));
            if (match)
            {
                r.SetPieceMatchRois(MatchRois.ToList());
                Assert.True(aoiLearn.LearnMatchItem(r, kernel.ProcParam));
            }
            r.InspectParam.SearchRange = 30;
            Assert.True(aoiPrepare.PrepareRecipe(r, kernel.ProcPanel));
            return kernel;
        }

        /// <summary>
        /// A defect of the given piece as the kernel reports it (strip 0, no alignment offset).
        /// </summary>
        private static T Defect<T>(T d, aoiProcessPanel panel, int piece, aoiDefectType type, Rectangle roi) where T : aoiDefectItem
        {
            d.StripID = 0;
            d.PieceID = piece;
            d.StripPieceID = piece;
            d.DefectType = type;
            d.PieceDefectRoi = roi;
            roi.Offset(panel.PieceList[piece].StripPieceRoi.Location);
            d.StripDefectRoi = roi;
            d.PanelDefectRoi = roi;
            return d;
        }

        private static MIL_ID Image8(Size size, byte value)
        {
            MIL_ID img = MilBuffer.AllocImage8(size);
            MIL.MbufClear(img, value);
            return img;
        }

        /// <summary>
        /// A Circuit defect in piece 0 with its image and mask, a merged LineWidth + Base group in piece 1
        /// and an Edge defect in piece 3 (with an image).
        /// </summary>
        private static void AddDefects(aoiProcessPanel panel)
        {
            aoiDefectItemDC dc = Defect(new aoiDefectItemDC { DCDefectType = aoiDCDefectType.Dark, DefectArea = 40 }, panel, 0, aoiDefectType.Circuit, new Rectangle(20, 25, 6, 4));
            dc.StripPolygon = new[] { new PointF(207, 125), new PointF(212, 125), new PointF(212, 128) };
            dc.MILDefectImage8 = Image8(new Size(6, 4), 77);
            dc.MILDefectImage1 = MilBuffer.AllocImage1(new Size(6, 4));
            MIL_ID spot = MilBuffer.AttachROI(dc.MILDefectImage1, new Rectangle(1, 1, 2, 2));
            MIL.MbufClear(spot, 1);
            MIL.MbufFree(spot);

            aoiDefectItemMerge merge = new aoiDefectItemMerge();
            merge.AddDefectItem(Defect(new aoiDefectItemLine { LineDefectType = aoiLineDefectType.Open, DefectWidth = 3 }, panel, 1, aoiDefectType.LineWidth, new Rectangle(150, 20, 5, 20)));
            merge.AddDefectItem(Defect(new aoiDefectItemDC { DCDefectType = aoiDCDefectType.Light, DefectArea = 9 }, panel, 1, aoiDefectType.Base, new Rectangle(158, 45, 3, 3)));
            merge.DefectItemList[1].MILDefectImage8 = Image8(new Size(3, 3), 5);

            aoiDefectItemEdge edge = Defect(new aoiDefectItemEdge { EdgeDefectType = aoiEdgeDefectType.ConcaveAbs, EdgeType = aoiEdgeType.Pad, DefectArea = 12, DefectWidth = 4 },
                panel, 3, aoiDefectType.Edge, new Rectangle(40, 147, 8, 6));
            edge.MILDefectImage8 = Image8(new Size(8, 6), 200);

            panel.DefectList.AddRange(new aoiDefectItem[] { dc, merge, edge });
        }

        /// <summary>
        /// The keys of a section as "name=value" in file order.
        /// </summary>
        private static string Keys(IniFile ini, string section)
        {
            return string.Join(" ", ini[section].Keys.Select(k => k.Name + "=" + k.Value));
        }

        private static string Counts(string prefix, int circuit, int base_, int edge, int width, int dist)
        {
            return string.Format("{0}_Circuit={1} {0}_Base={2} {0}_Edge={3} {0}_LineWidth={4} {0}_LineDist={5} {0}_Short=0", prefix, circuit, base_, edge, width, dist);
        }

        /// <summary>
        /// The expected Inspect.vrs (with its byte order mark) for a panel id, result and defect lines.
        /// </summary>
        private static string Vrs(int pnl_id, string result, params string[] defects)
        {
            return "\uFEFF" + defects.Length + "\r\n0.0\r\n" + pnl_id + " 0 0 0 0\r\n\r\n[general]\r\nversion=1.0.0.0\r\nstatus=\r\ncreated_by=Unknown\r\n"
                + "number_of_defects=" + defects.Length + "\r\ndefects_to_pcbs=\r\ntransformation=\r\nscan_area=0 0 800 600\r\nalign=\r\nmargin=\r\n"
                + "calib_coordinates=\r\nshift=\r\ntarget1=\r\ntarget1_online=\r\ntarget2=\r\ntarget2_online=\r\nalign_shift=\r\npanel_result=" + result
                + "\r\n\r\n[defects]\r\n" + string.Concat(defects.Select(d => d + "\r\n"));
        }

        /// <summary>
        /// Inspect.vrs as text, byte order mark kept, line ends as CRLF (the writer uses the platform's).
        /// </summary>
        private static string ReadVrs(TestFolder dir)
        {
            return Encoding.UTF8.GetString(File.ReadAllBytes(dir.File("Result\\Inspect.vrs"))).Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        private static string[] Images(TestFolder dir)
        {
            return Directory.GetFiles(dir.Path + "/Result", "*.tiff").Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        private static IniFile Dft(TestFolder dir)
        {
            IniFile ini = new IniFile();
            Assert.True(ini.Load(dir.File("Result\\Inspect.dft")));
            return ini;
        }

        /// <summary>
        /// The best find of a strip piece's model as ProcessPiece searches it: around the match ROI placed on
        /// the piece, grown by SearchRange and kept inside the piece's search ROI. Gives centre x, y and score.
        /// </summary>
        private static double[] Find(MIL_ID strip, aoiProcessStripPieceItem pcs, aoiProcessMatchItem match, double range)
        {
            Rectangle area = match.Roi;
            area.Offset(pcs.StripPieceRoi.Location);
            area.Inflate((int)range, (int)range);
            area = Rectangle.Intersect(area, pcs.StripPieceSearchRoi);
            MIL_ID result = MIL.M_NULL;
            MIL.MpatAllocResult(MIL.M_DEFAULT_HOST, MIL.M_DEFAULT, ref result);
            MIL.MpatSetPosition(match.MILAlignModel, area.X, area.Y, area.Width, area.Height);
            MIL.MpatFindModel(strip, match.MILAlignModel, result);
            int n = (int)MIL.MpatGetNumber(result, MIL.M_NULL);
            double[] x = new double[n], y = new double[n], score = new double[n];
            MIL.MpatGetResult(result, MIL.M_POSITION_X, x);
            MIL.MpatGetResult(result, MIL.M_POSITION_Y, y);
            MIL.MpatGetResult(result, MIL.M_SCORE, score);
            MIL.MpatFree(result);
            Assert.NotEqual(0, n);
            int best = Array.IndexOf(score, score.Max());
            return new[] { x[best], y[best], score[best] };
        }

        [Fact]
        public void PrepareRecipe_BuildsPiecesStripsRoisAndModelsThatFindTheirFiducials()
        {
            using (TestFolder dir = new TestFolder())
            {
                aoiKernel kernel = Prepared(dir, true);
                aoiRecipe r = kernel.Recipe;
                aoiProcessPanel panel = kernel.ProcPanel;
                Assert.Same(r, panel.Recipe);
                Assert.Same(r.InspectParam, panel.InspectParam);
                Assert.Equal(new[] { "0:0,0", "1:1,0", "2:0,1", "3:1,1" }, panel.PieceAry.Select(p => p.PieceID + ":" + p.PieceXID + "," + p.PieceYID));
                aoiProcessStripItem strip = Assert.Single(panel.StripAry);
                Assert.Equal(panel.PieceList, strip.StripPieceAry);
                Point[] at = { new Point(187, 100), new Point(537, 100), new Point(187, 350), new Point(537, 350) };
                for (int i = 0; i < 4; i++)
                {
                    aoiProcessStripPieceItem pcs = panel.PieceList[i];
                    Assert.Same(pcs, Assert.Single(panel.PieceAry[i].StripPieceList));
                    Assert.Same(r.StripList[0].StripPieceAry[i], pcs.CamStripPieceItem);
                    Assert.Equal(new[] { i, i, 0 }, new[] { pcs.PieceID, pcs.StripPieceID, pcs.FrameXID });
                    Assert.Equal(new Rectangle(at[i], new Size(300, 200)), pcs.StripPieceRoi);
                    Assert.Equal(pcs.StripPieceRoi, pcs.StripPieceMatchRoi);
                    Assert.Equal(new Rectangle(at[i].X - 30, at[i].Y - 30, 360, 260), pcs.StripPieceSearchRoi);
                    Assert.Equal(MatchRois, pcs.AlignModels.Select(m => m.Roi));
                    Assert.Equal(new[] { 0, 1, 2 }, pcs.AlignModels.Select(m => m.Index));
                    // The whole piece is its region: every edge, width and spacing item; the pad's four edges.
                    Assert.Equal(r.PieceEdgeItems, pcs.EdgeItems.Select(e => e.EdgeItem));
                    Assert.Equal(new[] { r.PieceLineWidthItems.Count, r.PieceLineDistItems.Count }, new[] { pcs.LineWidthItems.Count, pcs.LineDistItems.Count });
                    aoiProcessPadItem pad = Assert.Single(pcs.PadItems);
                    Assert.Equal(new[] { 2, 2, 2, 2, 2 }, pad.EdgeItems.Select(e => e.EdgeItem.PadID).Concat(new[] { pad.PadID }));
                }
                Assert.Equal(12, panel.PieceList.SelectMany(p => p.AlignModels).Select(m => m.MILAlignModel).Where(m => m != MIL.M_NULL).Distinct().Count());

                // A scan of the panel (copper dark) lying 4 px right and 3 px up: the pad and disc models of the
                // last piece find their fiducials there.
                MIL_ID scan = MilBuffer.AllocImage8(new Size(1024, 1024));
                MIL.MbufClear(scan, 255);
                foreach (aoiProcessStripPieceItem pcs in panel.PieceList)
                {
                    MIL_ID piece = MilBuffer.AttachROI(scan, new Rectangle(pcs.StripPieceRoi.X + 4, pcs.StripPieceRoi.Y - 3, 300, 200));
                    MIL.MimArith(r.MILPieceImage8, MIL.M_NULL, piece, MIL.M_NOT);
                    MIL.MbufFree(piece);
                }
                aoiProcessStripPieceItem last = panel.PieceList[3];
                double[] pad_at = Find(scan, last, last.AlignModels[0], 30), disc_at = Find(scan, last, last.AlignModels[1], 30);
                MIL.MbufFree(scan);
                Assert.Equal(new double[] { 537 + 4 + 70, 350 - 3 + 165 }, pad_at.Take(2));
                Assert.Equal(new double[] { 537 + 4 + 230, 350 - 3 + 165 }, disc_at.Take(2));
                Assert.True(pad_at[2] > 99 && disc_at[2] > 99);
            }
        }

        /// <summary>
        /// With each column split into two strips, a piece gets one strip piece per strip. A match item goes to
        /// the strip pieces whose full region holds it wholly; edge and line items to those whose region holds
        /// either end (the long line sides to both halves, the pad only to the left one). Preparing again
        /// starts from scratch.
        /// </summary>
        [Fact]
        public void PrepareRecipe_SplitStrips_ItemsGoToTheRegionsThatHoldThem()
        {
            using (TestFolder dir = new TestFolder())
            {
                aoiKernel kernel = Prepared(dir, true);
                aoiRecipe r = kernel.Recipe;
                aoiProcessPanel panel = kernel.ProcPanel;
                aoiProcessStripPieceItem old = panel.PieceList[0];
                MIL_ID old_model = old.AlignModels[0].MILAlignModel;
                r.FrameSize = new Size(320, 512);
                Assert.True(aoiLearn.LearnStrip(r, kernel.ProcParam));
                aoiPrepare.PrepareRecipe(r, panel);

                Assert.Empty(old.AlignModels);
                Assert.ThrowsAny<Exception>(() => MIL.MpatSetAcceptance(old_model, 70));
                Assert.Equal(4, panel.StripAry.Length);
                Assert.Equal(Enumerable.Range(0, 8), panel.PieceList.Select(p => p.StripPieceID));
                Assert.Equal(new[] { 0, 2 }, panel.PieceAry[0].StripPieceList.Select(p => p.StripPieceID));
                aoiProcessStripPieceItem left = panel.PieceAry[0].StripPieceList[0], right = panel.PieceAry[0].StripPieceList[1];
                Assert.Equal(new[] { 0, 1 }, new[] { left.FrameXID, right.FrameXID });
                Assert.Equal(new Rectangle(-95, 70, 360, 260), right.StripPieceSearchRoi);

                Assert.Equal(new[] { 0, 2 }, left.AlignModels.Select(m => m.Index));
                Assert.Equal(new[] { 1 }, right.AlignModels.Select(m => m.Index));
                Assert.Equal(r.PieceEdgeItems, left.EdgeItems.Select(e => e.EdgeItem));
                Assert.Equal(r.PieceEdgeItems.Where(e => e.PadID < 0), right.EdgeItems.Select(e => e.EdgeItem));
                Assert.Single(left.PadItems);
                Assert.Empty(right.PadItems);
                Assert.Equal(r.PieceLineWidthItems.Count, left.LineWidthItems.Count);
                Assert.Equal(r.PieceLineWidthItems.Where(l => l.PointStart.X > 200 || l.PointEnd.X > 200), right.LineWidthItems.Select(l => l.LineCheckItem));
                Assert.Equal(r.PieceLineDistItems.Where(l => l.PointStart.X > 200 || l.PointEnd.X > 200), right.LineDistItems.Select(l => l.LineCheckItem));
            }
        }

        [Fact]
        public void DumpResult_CleanPanel_OkWithZeroCounts()
        {
            using (TestFolder dir = new TestFolder())
            {
                aoiKernel kernel = Prepared(dir, false);
                kernel.ProcPanel.UpdateResult();
                kernel.DumpResult(dir.File("Result"), 7);

                IniFile dft = Dft(dir);
                Assert.Equal("Version=1.0.0.0 Creater=Unknown ResolutionXMM=0.01 ResolutionYMM=0.01 IsPanelAlign=False IsPanelAlarm=False PieceNumber=4 DefectNumTotal=0 "
                    + Counts("DefectNumTotal", 0, 0, 0, 0, 0) + " PanelResult=OK", Keys(dft, "Info"));
                Assert.Equal("PieceID=3 PieceXID=1 PieceYID=1 IsAlarm=False IsAlign=False DefectNum=0 " + Counts("DefectNum", 0, 0, 0, 0, 0), Keys(dft, "PCS3"));
                Assert.Equal("", Keys(dft, "D0"));

                Assert.Equal(Vrs(7, "OK"), ReadVrs(dir));
                Assert.Equal("DefectType,1,2\r\n1,0,0\r\n2,0,0\r\n", File.ReadAllText(dir.File("Result\\PieceResult.csv")));
            }
        }

        /// <summary>
        /// Four defects (the merged group counts per member) over a piece total threshold of 3: NG. Counts per
        /// type and piece, one D section and one VRS line per member, the pieces' type ids in the CSV grid,
        /// and the images of the defects that have them (mask inverted).
        /// </summary>
        [Fact]
        public void DumpResult_Defects_CountedPerTypeAndPieceAndNg()
        {
            using (TestFolder dir = new TestFolder())
            {
                aoiKernel kernel = Prepared(dir, false);
                aoiProcessPanel panel = kernel.ProcPanel;
                panel.InspectParam.PieceTotalDefectThd = 3;
                AddDefects(panel);
                panel.UpdateResult();
                kernel.DumpResult(dir.File("Result"), 7);

                IniFile dft = Dft(dir);
                Assert.Equal("Version=1.0.0.0 Creater=Unknown ResolutionXMM=0.01 ResolutionYMM=0.01 IsPanelAlign=False IsPanelAlarm=False PieceNumber=4 DefectNumTotal=4 "
                    + Counts("DefectNumTotal", 1, 1, 1, 1, 0) + " PanelResult=NG", Keys(dft, "Info"));
                Assert.Equal(new[] { 1, 2, 0, 1 }, Enumerable.Range(0, 4).Select(i => dft["PCS" + i]["DefectNum"].ValueInt32));
                Assert.Equal("PieceID=1 PieceXID=1 PieceYID=0 IsAlarm=False IsAlign=False DefectNum=2 " + Counts("DefectNum", 0, 1, 0, 1, 0), Keys(dft, "PCS1"));

                List<aoiDefectItem> members = ((aoiDefectItemMerge)panel.DefectList[1]).DefectItemList;
                Assert.Equal("StripID=0 PieceID=0 StripPieceID=0 StripDefectRoi=207,125,6,4 PanelDefectRoi=207,125,6,4 PieceDefectRoi=20,25,6,4 "
                    + "StripPolygon=207,125;212,125;212,128 IsMergeDefect=False DefectType=1 DefectDispType=1 DefectInfo=" + panel.DefectList[0].DefectInfo
                    + " DCDefectType=2 DefectArea=40", Keys(dft, "D0"));
                Assert.StartsWith("线路异物 [面积:", panel.DefectList[0].DefectInfo);
                Assert.Equal("StripID=0 PieceID=1 StripPieceID=1 StripDefectRoi=687,120,5,20 PanelDefectRoi=687,120,5,20 PieceDefectRoi=150,20,5,20 "
                    + "IsMergeDefect=False DefectType=8 DefectDispType=64 DefectInfo=" + members[0].DefectInfo
                    + " LineDefectType=4 DefectLength=3 MinDiffRatio=0 MaxDiffRatio=0 MinFillRatio=0", Keys(dft, "D1"));
                Assert.Equal("StripID=0 PieceID=1 StripPieceID=1 StripDefectRoi=695,145,3,3 PanelDefectRoi=695,145,3,3 PieceDefectRoi=158,45,3,3 "
                    + "IsMergeDefect=False DefectType=2 DefectDispType=2 DefectInfo=" + members[1].DefectInfo + " DCDefectType=1 DefectArea=9", Keys(dft, "D2"));
                Assert.Equal("StripID=0 PieceID=3 StripPieceID=3 StripDefectRoi=577,497,8,6 PanelDefectRoi=577,497,8,6 PieceDefectRoi=40,147,8,6 "
                    + "IsMergeDefect=False DefectType=4 DefectDispType=4 DefectInfo=" + panel.DefectList[2].DefectInfo
                    + " EdgeDefectType=1 EdgeType=2 DefectLength=4 DefectArea=12", Keys(dft, "D3"));
                Assert.Equal("", Keys(dft, "D4"));

                Assert.Equal(Vrs(7, "NG", "207 125 0 1", "687 120 1 8", "695 145 1 2", "577 497 3 4"), ReadVrs(dir));
                Assert.Equal("DefectType,1,2\r\n1,1,2_8\r\n2,0,4\r\n", File.ReadAllText(dir.File("Result\\PieceResult.csv")));

                // The images: D0's mask (inverted, as BMP) and crop, D2's crop, D3's crop.
                Assert.Equal(new[] { "0_img.tiff", "0_mask.tiff", "2_img.tiff", "3_img.tiff" }, Images(dir));
                using (FileStream fs = File.OpenRead(dir.File("Result\\0_mask.tiff")))
                using (Bitmap mask = new Bitmap(fs))
                {
                    Assert.Equal(new Size(6, 4), mask.Size);
                    Assert.Equal(new[] { 255, 0, 0, 255 }, new[] { 0, 1, 2, 3 }.Select(x => (int)mask.GetPixel(x, 1).R));
                }
                MIL_ID img = MilBuffer.AllocImage8(MilBuffer.GetImageFileSize(dir.File("Result\\3_img.tiff")));
                MIL.MbufLoad(dir.File("Result\\3_img.tiff"), img);
                Assert.Equal(new Size(8, 6), MilBuffer.GetImageSize(img));
                Assert.Equal(200, aoiProcess.GetImage8Value(img, new Point(7, 5)));
                MIL.MbufFree(img);
            }
        }

        /// <summary>
        /// NG only above PieceTotalDefectThd; a piece at PieceAlarmDefectThd is in alarm and its defects lose
        /// their images; a panel at PanelAlarmDefectThd loses all, and a new dump empties the folder first.
        /// </summary>
        [Fact]
        public void DumpResult_Alarms_ImagesOnlyOfDefectsOutsideAlarm()
        {
            using (TestFolder dir = new TestFolder())
            {
                aoiKernel kernel = Prepared(dir, false);
                aoiProcessPanel panel = kernel.ProcPanel;
                panel.InspectParam.PieceTotalDefectThd = 4;
                panel.InspectParam.PieceAlarmDefectThd = 2;
                AddDefects(panel);
                panel.UpdateResult();
                kernel.DumpResult(dir.File("Result"), 1);
                IniFile dft = Dft(dir);
                Assert.Equal("OK False", dft["Info"]["PanelResult"].Value + " " + dft["Info"]["IsPanelAlarm"].Value);
                Assert.Equal(new[] { false, true, false, false }, Enumerable.Range(0, 4).Select(i => dft["PCS" + i]["IsAlarm"].ValueBoolean));
                Assert.Equal(new[] { "0_img.tiff", "0_mask.tiff", "3_img.tiff" }, Images(dir));

                // Preparing again drops the defects; the same ones again reach the panel alarm threshold.
                aoiPrepare.PrepareRecipe(kernel.Recipe, panel);
                Assert.Empty(panel.DefectList);
                panel.InspectParam.PanelAlarmDefectThd = 4;
                AddDefects(panel);
                panel.UpdateResult();
                kernel.DumpResult(dir.File("Result"), 1);
                dft = Dft(dir);
                Assert.Equal("4 True", dft["Info"]["DefectNumTotal"].Value + " " + dft["Info"]["IsPanelAlarm"].Value);
                Assert.Empty(Images(dir));
            }
        }
    }
}
