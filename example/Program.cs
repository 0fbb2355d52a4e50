// The caller's part, as the GUI program does it, on the shipped settings: start the machine, home,
// build a recipe from the sample CAM folder, learn its strips, save and load it, prepare it for
// inspection, open a lot, scan the panel, park and close. From the repository root:
//   MONO_IOMAP=all dotnet run --project example -- ./setting/aoiSetting.ini
using System;
using System.Threading;
using AOIKernel;
using mjAutomationTools;

namespace Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string setting = args.Length > 0 ? args[0] : "./setting/aoiSetting.ini";
            aoiWorker worker = new aoiWorker();
            bool is_done = worker.Initial(setting);
            Console.WriteLine("Initial({0}): {1}", setting, Result(is_done, worker.LastError));
            if (!is_done)
            {
                return 1;
            }

            worker.RunProcedureHome();
            Console.WriteLine("Home: {0}", Wait(worker));

            aoiRecipe recipe = worker.Recipe;
            is_done = worker.SetNewRecipe("Sample", "Sample", 8, 6, 1);
            Console.WriteLine("SetNewRecipe(Sample): {0}; {1} pieces, {2} circuits, {3} edges, {4} line width and {5} line spacing checks",
                Result(is_done, worker.LastError), recipe.PieceAry.Length, recipe.PieceCircuitItems.Count, recipe.PieceEdgeItems.Count,
                recipe.PieceLineWidthItems.Count, recipe.PieceLineDistItems.Count);

            worker.LearnStrip();
            Console.WriteLine("LearnStrip: {0} strips, {1} x {2} frames", recipe.StripList.Count, recipe.FrameNumX, recipe.FrameNumY);

            worker.SaveRecipe(false);
            Console.WriteLine("SaveRecipe: {0}\\{1}", worker.SettingFS.RecipePath, recipe.Name);

            is_done = worker.LoadRecipe("Sample");
            Console.WriteLine("LoadRecipe(Sample): {0}; {1} strips", Result(is_done, worker.LastError), recipe.StripList.Count);

            is_done = aoiPrepare.PrepareRecipe(worker.Recipe, worker.Kernel.ProcPanel);
            Console.WriteLine("PrepareRecipe: {0}; {1} pieces, {2} strips", is_done, worker.Kernel.ProcPanel.PieceAry.Length,
                worker.Kernel.ProcPanel.StripAry.Length);

            worker.ProduceNextLot("Lot001");
            Console.WriteLine("ProduceNextLot(Lot001): lot {0}, panels so far {1}", worker.ProduceInfo.LotID, worker.ProduceInfo.PanelNum);

            int frames = 0;
            worker.CaptureDone += (sender, e) => Interlocked.Increment(ref frames);
            worker.RunProcedureScan();
            string scan = Wait(worker);
            Console.WriteLine("Scan: {0}; {1} frames of {2}", scan, frames, recipe.FrameNumX * recipe.FrameNumY);

            worker.RunProcedurePark();
            Console.WriteLine("Park: {0}", Wait(worker));

            worker.Cloae();
            Console.WriteLine("Cloae: done");
            return 0;
        }

        /// <summary>
        /// Waits for the executor to finish its procedure, as the GUI watches it.
        /// </summary>
        private static string Wait(aoiWorker worker)
        {
            while (worker.State != mjMotionExecuteState.Ready)
            {
                Thread.Sleep(5);
            }

            return worker.IsError ? "error: " + worker.LastError : "done";
        }

        private static string Result(bool is_done, string error)
        {
            return is_done ? "True" : string.Format("False ({0})", error);
        }
    }
}
