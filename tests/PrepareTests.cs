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

        private static IniFile Dft(TestFolder dir)
        {
            IniFile ini = new IniFile();
            Assert.True(ini.Load(dir.File("Result\\Inspect.dft")));
            return ini;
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

                Assert.Equal("\uFEFF0\r\n0.0\r\n7 0 0 0 0\r\n\r\n[general]\r\nversion=1.0.0.0\r\nstatus=\r\ncreated_by=Unknown\r\nnumber_of_defects=0\r\n"
                    + "defects_to_pcbs=\r\ntransformation=\r\nscan_area=0 0 800 600\r\nalign=\r\nmargin=\r\ncalib_coordinates=\r\nshift=\r\ntarget1=\r\n"
                    + "target1_online=\r\ntarget2=\r\ntarget2_online=\r\nalign_shift=\r\npanel_result=OK\r\n\r\n[defects]\r\n",
                    Encoding.UTF8.GetString(File.ReadAllBytes(dir.File("Result\\Inspect.vrs"))).Replace("\r\n", "\n").Replace("\n", "\r\n"));
                Assert.Equal("DefectType,1,2\r\n1,0,0\r\n2,0,0\r\n", File.ReadAllText(dir.File("Result\\PieceResult.csv")));
            }
        }
    }
}
