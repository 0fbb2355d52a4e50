/*
 * Builds a panel's processing structures from a recipe, creating the objects that the inspection
 * steps work on. It resets the panel, copies the recipe and its inspection parameters, makes one
 * processing entry per recipe piece, then walks every strip and each strip piece in it. Each strip
 * piece gets its ROIs, MIL pattern-match models for the match items inside its full region, and
 * copies of the edge, line-width and line-distance items that touch its region. Each finished
 * strip piece is added to the panel's flat list and to the list of the piece whose ID it carries,
 * so the piece entries must exist before the strips are walked.
 */
using Matrox.MatroxImagingLibrary;
using System;
using System.Drawing;
using System.Linq;


namespace AOIKernel
{
    /*
     * This module prepare data structure for algorithm module.
     */
    public static class aoiPrepare
    {
        /// <summary>
        /// Always returns true. Each strip piece's PieceID is used directly as an index into
        /// PieceAry, so it must lie between 0 and PieceAry.Length - 1 or an
        /// IndexOutOfRangeException is thrown.
        /// </summary>
        public static bool PrepareRecipe(aoiRecipe recipe, aoiProcessPanel process_pnl)
        {
            process_pnl.Reset();

            process_pnl.Recipe = recipe;
            process_pnl.InspectParam = recipe.InspectParam;

            // Filled before the strips are walked, because each strip piece is later added to the
            // StripPieceList of the entry at its PieceID.
            process_pnl.PieceAry = new aoiProcessPieceItem[recipe.PieceAry.Length];

            for (int i = 0; i < recipe.PieceAry.Length; i++)
            {
                aoiPieceItem recipe_piece = recipe.PieceAry[i];

                aoiProcessPieceItem process_piece = new aoiProcessPieceItem();

                process_piece.PieceID = recipe_piece.PieceID;
                process_piece.PieceXID = recipe_piece.PieceXID;
                process_piece.PieceYID = recipe_piece.PieceYID;

                process_pnl.PieceAry[i] = process_piece;

            }

            process_pnl.StripAry = new aoiProcessStripItem[recipe.StripList.Count];
            for (int j = 0; j < recipe.StripList.Count; j++)
            {
                aoiStripData recipe_strip = recipe.StripList[j];

                aoiProcessStripItem process_strip = new aoiProcessStripItem();

                process_strip.XID = recipe_strip.XID;

                process_strip.StripPieceAry = new aoiProcessStripPieceItem[recipe_strip.StripPieceAry.Length];

                for (int k = 0; k < recipe_strip.StripPieceAry.Length; k++)
                {
                    aoiStripPieceData recipe_strip_piece = recipe_strip.StripPieceAry[k];

                    aoiProcessStripPieceItem process_strip_piece = new aoiProcessStripPieceItem();

                    process_strip_piece.PieceID = recipe_strip_piece.PieceID;
                    process_strip_piece.PieceXID = recipe_strip_piece.PieceXID;
                    process_strip_piece.PieceYID = recipe_strip_piece.PieceYID;

                    process_strip_piece.StripPieceID = recipe_strip_piece.StripPieceID;
                    // FrameXID is the strip's position in StripList, not the recipe strip's XID.
                    process_strip_piece.FrameXID = j;

                    process_strip_piece.CamStripPieceItem = recipe_strip_piece;

                    // The ROI's top-left corner is the strip piece's position and its size is the
                    // recipe's piece size. For example, position (100,200) and size 50x40 give x
                    // 100 to 150 and y 200 to 240.
                    Rectangle roi = new Rectangle(recipe_strip_piece.StripPiecePosition, new Size(recipe.PieceWidth, recipe.PieceHeight));

                    process_strip_piece.StripPieceRoi = roi;

                    // Rectangle is a value type, so each of the three ROIs starts as its own copy
                    // of roi.
                    process_strip_piece.StripPieceSearchRoi = roi;
                    // Inflate widens every side by SearchRange, which is truncated to int. A range
                    // of 10 turns the 50x40 ROI at (100,200) into a 70x60 ROI at (90,190).
                    process_strip_piece.StripPieceSearchRoi.Inflate(
                        (int)process_pnl.InspectParam.SearchRange,
                        (int)process_pnl.InspectParam.SearchRange);

                    process_strip_piece.StripPieceMatchRoi = roi;

                    for (int r = 0; r < recipe.PieceMatchItems.Count; r++)
                    {
                        aoiPieceMatchItem recipe_match_item = recipe.PieceMatchItems[r];

                        // A match item is used only when its ROI lies entirely inside the strip
                        // piece's full region, so one that only partly overlaps gets no model
                        // here.
                        if (recipe_strip_piece.PieceRegionFullRoi.Contains(recipe_match_item.PieceRoi))
                        {
                            MIL_ID PatModel = MIL.M_NULL;
                            // The model is cut from the match image starting at its origin and
                            // sized to the match item's ROI, as a normalized grayscale model.
                            MIL.MpatAllocModel(MIL.M_DEFAULT_HOST, recipe_match_item.MilMatchImage8,
                                0, 0, recipe_match_item.PieceRoi.Width, recipe_match_item.PieceRoi.Height, MIL.M_NORMALIZED, ref PatModel);

                            // Matches need a score of at least 70, all occurrences are returned,
                            // results must be 100 pixels apart, and the angle search covers 10
                            // degrees each way.
                            MIL.MpatSetAcceptance(PatModel, 70d);
                            MIL.MpatSetCertainty(PatModel, 80d);
                            MIL.MpatSetNumber(PatModel, MIL.M_ALL);
                            MIL.MpatSetSearchParameter(PatModel, MIL.M_FAST_FIND, MIL.M_ENABLE);
                            MIL.MpatSetSearchParameter(PatModel, MIL.M_MIN_SPACING_X, 100);
                            MIL.MpatSetSearchParameter(PatModel, MIL.M_MIN_SPACING_Y, 100);
                            MIL.MpatSetAngle(PatModel, MIL.M_SEARCH_ANGLE_MODE, MIL.M_ENABLE);
                            MIL.MpatSetAngle(PatModel, MIL.M_SEARCH_ANGLE_DELTA_NEG, 10);
                            MIL.MpatSetAngle(PatModel, MIL.M_SEARCH_ANGLE_DELTA_POS, 10);

                            // Preprocessing runs after every setting is applied, so that the
                            // settings are part of the prepared model used in later searches.
                            MIL.MpatPreprocModel(recipe_match_item.MilMatchImage8, PatModel, MIL.M_DEFAULT);

                            aoiProcessMatchItem process_match_item = new aoiProcessMatchItem
                            {
                                Index = recipe_match_item.Index,
                                Roi = recipe_match_item.PieceRoi,
                                MILAlignModel = PatModel
                            };

                            process_strip_piece.AlignModels.Add(process_match_item);

                        }
                    }

                    for (int i = 0; i < recipe.PieceEdgeItems.Count; i++)
                    {
                        aoiEdgeItem edge_item = recipe.PieceEdgeItems[i];

                        // Endpoints are rounded to whole pixels. An item is kept if either
                        // endpoint falls in PieceRegionRoi, so an item that crosses a boundary can
                        // belong to two strip pieces.
                        if (recipe_strip_piece.PieceRegionRoi.Contains(Point.Round(edge_item.PointStart)) ||
                            recipe_strip_piece.PieceRegionRoi.Contains(Point.Round(edge_item.PointEnd)))
                        {
                            aoiProcessEdgeItem process_item = new aoiProcessEdgeItem(edge_item);

                            process_strip_piece.EdgeItems.Add(process_item);

                            // A negative PadID means the edge belongs to no pad.
                            if (edge_item.PadID >= 0)
                            {
                                // The pad is created on first use, so each pad ID appears once per
                                // strip piece. The same edge object is held in both EdgeItems and
                                // the pad's list.
                                aoiProcessPadItem pad = process_strip_piece.GetPadItem(edge_item.PadID);
                                if (pad == null)
                                {
                                    pad = new aoiProcessPadItem(edge_item.PadID);
                                    process_strip_piece.PadItems.Add(pad);
                                }

                                pad.EdgeItems.Add(process_item);
                            }

                        }

                    }

                    for (int i = 0; i < recipe.PieceLineWidthItems.Count; i++)
                    {
                        aoiLineCheckItem item = recipe.PieceLineWidthItems[i];

                        // This uses the same endpoint rule as the edge items.
                        if (recipe_strip_piece.PieceRegionRoi.Contains(Point.Round(item.PointStart)) ||
                            recipe_strip_piece.PieceRegionRoi.Contains(Point.Round(item.PointEnd)))
                        {
                            process_strip_piece.LineWidthItems.Add(new aoiProcessLineCheckItem(item));

                        }

                    }


                    for (int i = 0; i < recipe.PieceLineDistItems.Count; i++)
                    {
                        aoiLineCheckItem item = recipe.PieceLineDistItems[i];

                        // This uses the same endpoint rule for line-distance items.
                        if (recipe_strip_piece.PieceRegionRoi.Contains(Point.Round(item.PointStart)) ||
                            recipe_strip_piece.PieceRegionRoi.Contains(Point.Round(item.PointEnd)))
                        {
                            process_strip_piece.LineDistItems.Add(new aoiProcessLineCheckItem(item));

                        }

                    }

                    process_strip.StripPieceAry[k] = process_strip_piece;

                    // PieceList holds every strip piece from every strip, in strip order.
                    process_pnl.PieceList.Add(process_strip_piece);
                    process_pnl.PieceAry[recipe_strip_piece.PieceID].StripPieceList.Add(process_strip_piece);
                }


                process_pnl.StripAry[j] = process_strip;

            }


            return true;

        }

    }
}
