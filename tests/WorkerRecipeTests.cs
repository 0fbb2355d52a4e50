/*
 * Drives the worker's recipe and production jobs and checks the fields and files each one leaves.
 * These jobs are learning a recipe from a CAM folder, learning strips and match items, saving,
 * loading, previewing, clearing and resetting recipes, numbering lots and panels, and layering
 * process parameters. Every test gets its rig from Rig, which rewrites the rig's settings and
 * writes a sample CAM recipe before the worker is opened. Dir builds platform paths under the test
 * folder, so the assertions can look into the Recipe, Result and Log folders the jobs create.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using mjUtility.IniF;
using Xunit;

namespace AOIKernel.Tests
{
    /// <summary>
    /// Recipe, production and parameter jobs (8-11, 16, 17) through aoiWorker, on WorkerRig's settings
    /// turned to 1024 x 512 frames at 0.01 mm, the resolution of the CamSample folder CAM\Sample.
    /// </summary>
    public class WorkerRecipeTests
    {
        private static WorkerRig Rig()
        {
            WorkerRig rig = new WorkerRig();
            // The settings are rewritten before Open, because Initial reads them. Replace changes
            // every match, so "MM=0.1" turns both ResolutionXMM and ResolutionYMM to 0.01, and
            // FrameSize goes from 8,4 to 1024,512. The appended key points CAMRecipePath at the
            // CAM folder. The search strings must match WorkerRig's text exactly, or the file is
            // left as it was.
            rig.Write("setting.ini", File.ReadAllText(rig.SettingFile).Replace("FrameSize=8,4", "FrameSize=1024,512")
                .Replace("MM=0.1", "MM=0.01") + "\nCAMRecipePath=" + rig.Folder.File("CAM"));
            // The sample is written under the name Sample, which the tests pass as the CAM name to
            // SetNewRecipe and LoadPreviewRecipe.
            CamSample.Write(rig.Folder.File("CAM"), "Sample");
            return rig;
        }

        private static string Dir(WorkerRig rig, params string[] names)
        {
            // Puts the folder's path before the names, so Dir(rig, "Recipe", "R1") gives the
            // folder's Recipe/R1 joined with the platform's separator, not the backslashes of
            // TestFolder.File.
            return Path.Combine(new[] { rig.Folder.Path }.Concat(names).ToArray());
        }

        [Fact]
        public void SetNewRecipe_LearnsTheCamFolderAndSavesItAsATemporaryRecipe()
        {
            using (WorkerRig rig = Rig())
            {
                // The lighting file is written before the recipe is learned; the test expects the
                // new recipe to take 11, 22 and 33 from it and to copy the file into the recipe
                // folder.
                rig.Write("Info/aoiLighting.ini", "[Lighting]\nBack=11\nFront1=22\nFront2=33\n");
                aoiWorker w = rig.Open();

                // LastError is passed as the assertion message, so a failed job reports its
                // reason.
                Assert.True(w.SetNewRecipe("Sample", "R1", 8, 6, 1), w.LastError);
                Assert.Equal(new[] { "R1", "Sample" }, new[] { w.Recipe.Name, w.Recipe.CAMName });
                Assert.Equal(4, w.Recipe.PieceAry.Length);
                Assert.NotEmpty(w.Recipe.PieceLineDistItems);
                Assert.Equal(new[] { 11, 22, 33 }, new[] { w.Recipe.LightingBack, w.Recipe.LightingFront1, w.Recipe.LightingFront2 });
                // These are the files a newly learned recipe must hold, Temp.ini among them; the
                // save test below expects that file to be gone once the recipe is saved.
                foreach (string file in new[] { "PcsMap.txt", "P1.png", "Info.ini", "aoiEdge.ini", "Temp.ini", "Info/aoiLighting.ini" })
                {
                    Assert.True(File.Exists(Dir(rig, "Recipe", "R1", file)), file);
                }

                // A CAM name with no folder under the CAM path fails the job and leaves the
                // expected message in LastError.
                Assert.False(w.SetNewRecipe("None", "R2", 8, 6, 1));
                Assert.Equal("PanelMap档案遗失料号学习异常", w.LastError);
            }
        }

        [Fact]
        public void LearnStripAndLearnMatchItem_FillTheRecipeWithTheWorkersParameters()
        {
            using (WorkerRig rig = Rig())
            {
                aoiWorker w = rig.Open();
                w.SetNewRecipe("Sample", "R1", 8, 6, 1);

                // PanelSearchRange 500 px by default: each 300 px column takes two 1024 px strips; 600 px two 512 px frames.
                w.LearnStrip();
                // The columns take two strips each, which gives four strips over two frame rows.
                Assert.Equal(new[] { 4, 2, 4 }, new[] { w.Recipe.FrameNumX, w.Recipe.FrameNumY, w.Recipe.StripList.Count });
                // Strips are listed column by column: the first piece of strips 0 and 1 is in
                // column 0, and that of strips 2 and 3 is in column 1.
                Assert.Equal(new[] { 0, 0, 1, 1 }, w.Recipe.StripList.Select(s => s.StripPieceAry[0].PieceXID));

                // The pad, and the two lines.
                w.Recipe.SetPieceMatchRois(new List<Rectangle> { new Rectangle(30, 140, 80, 50), new Rectangle(100, 10, 40, 120) });
                // One match item per ROI, in order: one contour for the pad's ROI and two for the
                // lines' ROI.
                w.LearnMatchItem();
                Assert.Equal(new[] { 1, 2 }, w.Recipe.PieceMatchItems.Select(m => m.ContoursList.Count));
            }
        }

        [Fact]
        public void SaveLoadPreviewClearAndResetRecipes()
        {
            using (WorkerRig rig = Rig())
            {
                aoiWorker w = rig.Open();
                w.SetNewRecipe("Sample", "Kept", 8, 6, 1);
                w.LearnStrip();
                // Saving with false leaves Kept without its Temp.ini. Temp, learned next and never
                // saved, is the folder that ClearTempRecipe removes further down, while Kept
                // stays.
                w.SaveRecipe(false);
                Assert.False(File.Exists(Dir(rig, "Recipe", "Kept", "Temp.ini")));
                w.SetNewRecipe("Sample", "Temp", 8, 6, 1);

                Assert.True(w.LoadRecipe("Kept"), w.LastError);
                Assert.Equal("Kept", w.Recipe.Name);
                Assert.Equal(4, w.Recipe.StripList.Count);
                Assert.NotEmpty(w.Recipe.PieceEdgeItems);

                Assert.NotEmpty(w.LoadDisplayRecipe("Kept", false).PieceEdgeItems);
                // With true the display recipe comes back with no pieces; with false it keeps its
                // edge items.
                Assert.Empty(w.LoadDisplayRecipe("Kept", true).PieceAry);
                // A preview with false of Kept has its four strips but no edge items. A preview
                // with true of the CAM name Sample shows the CAM data's four pieces.
                aoiRecipe preview = w.LoadPreviewRecipe("Kept", false);
                Assert.Equal(4, preview.StripList.Count);
                Assert.Empty(preview.PieceEdgeItems);
                Assert.Equal(4, w.LoadPreviewRecipe("Sample", true).CAMData.PieceAry.Length);

                // SaveRecipeParam writes the inspection parameters into the loaded recipe's
                // folder, and a fresh aoiInspectParam reads 40 back from there.
                w.Recipe.InspectParam.SearchRange = 40;
                w.SaveRecipeParam();
                aoiInspectParam param = new aoiInspectParam();
                Assert.True(param.Load(Dir(rig, "Recipe", "Kept", "aoiInspectParam.ini")));
                Assert.Equal(40, param.SearchRange);
                Assert.False(w.LoadRecipe("None"));
                Assert.StartsWith("料号基本资讯读取异常", w.LastError);

                w.ClearTempRecipe();
                Assert.True(Directory.Exists(Dir(rig, "Recipe", "Kept")));
                Assert.False(Directory.Exists(Dir(rig, "Recipe", "Temp")));

                // PrepareRecipe first gives the kernel's panel pieces, so the null PieceAry after
                // ResetRecipe shows the reset cleared the panel as well as the recipe.
                aoiPrepare.PrepareRecipe(w.Recipe, w.Kernel.ProcPanel);
                w.ResetRecipe();
                Assert.Equal("Unknown", w.Recipe.Name);
                Assert.Empty(w.Recipe.StripList);
                Assert.Null(w.Kernel.ProcPanel.PieceAry);
            }
        }

        [Fact]
        public void ProduceLotsAndPanels_ResumeFromTheResultFoldersAndKeepTheLotLog()
        {
            using (WorkerRig rig = Rig())
            {
                aoiWorker w = rig.Open();
                w.Recipe.Name = "R1";
                // Result and log folders are named by the current day, so the test builds the same
                // yyyyMMdd string to find them.
                string day = DateTime.Now.ToString("yyyyMMdd");

                // With an empty lot ID the worker numbers the lot itself, lot00001 in an empty
                // result folder.
                w.ProduceNextLot("");
                Assert.Equal("lot00001", w.ProduceInfo.LotID);
                Assert.True(Directory.Exists(Dir(rig, "Result", day, "R1", "lot00001")));

                // Only names of the form Panel + three digits count.
                Directory.CreateDirectory(Dir(rig, "Result", day, "R1", "Lot7", "Panel005"));
                Directory.CreateDirectory(Dir(rig, "Result", day, "R1", "Lot7", "Panel12"));
                // Resuming Lot7, Panel005 counts as 5 and Panel12 is skipped, so both PanelNum and
                // the highest panel ID are 5.
                w.ProduceNextLot("Lot7");
                Assert.Equal(new[] { 5, 5 }, new[] { w.ProduceInfo.PanelNum, w.GetProduceMaxPanelID() });
                // After the call with -1 the test records panel 6, and after the call with 9 panel
                // 9. The log then holds PanelNum 9 with one OK and one NG.
                w.ProduceNextPanel(-1);
                w.ProduceInfo.SetPanelResult(6, aoiProcessPanelResult.NG);
                w.ProduceNextPanel(9);
                w.ProduceInfo.SetPanelResult(9, aoiProcessPanelResult.OK);
                w.ProduceInfo.SaveLog();

                IniFile log = new IniFile();
                Assert.True(log.Load(Dir(rig, "Log", "Produce", day, "R1_Lot7.ini")));
                SectionData info = log["Info"];
                Assert.Equal(new[] { 9, 1, 1 }, new[] { info["PanelNum"].ValueInt32, info["PanelOkNum"].ValueInt32, info["PanelNgNum"].ValueInt32 });
                Assert.Equal("Auto", info["ProduceMode"].ValueString);
                Assert.True(info.IsKeyExists("StartTime") && info.IsKeyExists("FinalTime"));

                // The lot again: its log's results are read back.
                w.ProduceNextLot("Lot7");
                // The two results read back are those of panels 6 and 9.
                Assert.Equal(2, w.ProduceInfo.PanelReulstMap.Count);

                // In Edit mode the named lot is not resumed: the lot ID becomes Lot000 and that
                // folder is created instead.
                w.ProduceInfo.Mode = aoiProduceMode.Edit;
                w.ProduceNextLot("Lot7");
                Assert.Equal("Lot000", w.ProduceInfo.LotID);
                Assert.True(Directory.Exists(Dir(rig, "Result", day, "R1", "Lot000")));
            }
        }

        [Fact]
        public void UpdateProcessParam_LoadsTheMachineWideFileThenTheRecipesOwn()
        {
            using (WorkerRig rig = Rig())
            {
                aoiWorker w = rig.Open();
                w.Recipe.Name = "R1";
                // The machine-wide file under Info sets both values, and UpdateProcessParam loads
                // them into the kernel's parameters.
                new aoiProcessParam { PanelSearchRange = 50, UnitSplitOverlap = 20 }.Save(rig.Folder.File("Info\\aoiProcessParam.ini"));

                w.UpdateProcessParam();
                Assert.Equal(new[] { 50, 20 }, new[] { w.Kernel.ProcParam.PanelSearchRange, w.Kernel.ProcParam.UnitSplitOverlap });

                // The recipe's file is saved from a fresh object, so it also carries
                // aoiProcessParam's own UnitSplitOverlap. The expected 200 shows that this file
                // replaces the machine-wide 20 as well, not only the key set here.
                new aoiProcessParam { PanelSearchRange = 70 }.Save(rig.Folder.File("Recipe\\R1\\aoiProcessParam.ini"));
                w.UpdateProcessParam();
                Assert.Equal(new[] { 70, 200 }, new[] { w.Kernel.ProcParam.PanelSearchRange, w.Kernel.ProcParam.UnitSplitOverlap });
            }
        }
    }
}
