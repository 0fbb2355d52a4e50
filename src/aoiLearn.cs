/*
 * Learns an inspection recipe from CAM data and a panel image, writing all results back into the
 * recipe. LearnRecipe turns CAM piece geometry from millimetres into pixels and groups pieces into
 * columns and rows. It then breaks the first zero-angle piece's image into classified bright and
 * dark regions, contour edges, and line width and line gap check segments, and stores that piece
 * image. LearnMatchItem reads the stored piece image to build match templates. LearnStrip uses the
 * piece ROIs and column and row IDs set by LearnRecipe to split the panel into frame-wide strips.
 * TestWidth is the width probe shared by both line stages, and the comparers order group
 * rectangles and segments.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Matrox.MatroxImagingLibrary;
using mjUtility;
using mjMILUtility;

namespace AOIKernel
{
    using GEO = mjUtility.GEO.Geometric;
    using MBB = mjMILUtility.MilBuffer;

    /// <summary>
    /// Keeps no state of its own: every method works only on the recipe and parameters passed in.
    /// </summary>
    public static class aoiLearn
    {

        /// <summary>
        /// Returns false when the CAM data has no pieces or no piece has angle 0. Otherwise it
        /// fills PieceAry, the grid counts, the circuit, base, edge and line item lists, the piece
        /// images and, when a mask exists, the ignore items, and returns true. With is_debug set, a
        /// colour overview image and the line stage images are written as TIFF files into
        /// debug_dump_path.
        /// </summary>
        public static bool LearnRecipe(aoiRecipe recipe, aoiProcessParam proc_param, bool is_debug, string debug_dump_path)
        {
            // The dump folder is created whenever it is missing, even when is_debug is false.
            if (!Directory.Exists(debug_dump_path))
            {
                mjUtility.FS.FileSystem.CreateEmptyDirectory(debug_dump_path);
            }
            // Stays M_NULL unless is_debug is set, so every later draw, save and free of it sits
            // behind an is_debug check.
            MIL_ID mil_pcs_debug_img24 = MIL.M_NULL;

            // With no CAM pieces there is nothing to learn; this returns before any buffer is
            // allocated, so nothing has to be freed.
            if (recipe.CAMData.PieceAry == null || recipe.CAMData.PieceAry.Length==0)
            {
                return false;
            }

            // Millimetres become pixels by dividing by the resolution and truncating: 50.0 mm at
            // 0.02 mm per pixel gives 2500.
            recipe.PieceWidth = (int)(recipe.CAMData.PieceWidthMM / recipe.CAMData.ResolutionMM);
            recipe.PieceHeight = (int)(recipe.CAMData.PieceHeightMM / recipe.CAMData.ResolutionMM);
            recipe.PiecePolygon = new Point[recipe.CAMData.PiecePolygonMM.Length];

            // Piece-local pixel frame; polygon vertices are clamped into it and the mask buffers
            // below are allocated at its size.
            Rectangle pcs_rect = new Rectangle(0, 0, recipe.PieceWidth, recipe.PieceHeight);
            Size pcs_size = pcs_rect.Size;

            // Polygon vertices in pixel units, scaled by the same 1/ResolutionMM factor as the
            // piece size.
            PointF[] polygon_temp = GEO.ScalePointArrayWithClone(recipe.CAMData.PiecePolygonMM, 1.0f / recipe.CAMData.ResolutionMM);

            // The debug canvas starts light grey (200,200,200), the same colour later passed as
            // background when blobs are painted on it.
            if (is_debug)
            {
                mil_pcs_debug_img24 = MBB.AllocImage24(pcs_size);
                MIL.MbufClear(mil_pcs_debug_img24, MIL.M_COLOR888(200, 200, 200));
            }

            // Each vertex is rounded to the nearest pixel and clamped into the piece rectangle, so
            // every polygon point lies inside the piece buffers.
            for (int i = 0; i < polygon_temp.Length; i++)
            {
                Point pt = Point.Round(polygon_temp[i]);
                pt = aoiProcess.MakesurePointInRange(pt, pcs_rect);
                recipe.PiecePolygon[i] = pt;
            }
            // Index of the first CAM piece with angle 0; stays -1 if there is none.
            int base_id = -1;
            recipe.PieceAry = new aoiPieceItem[recipe.CAMData.PieceAry.Length];
            for (int i = 0; i < recipe.PieceAry.Length; i++)
            {
                aoiCAMPieceItem cam_pcs_item = recipe.CAMData.PieceAry[i];
                // Only the first zero-angle piece becomes the base; its ROI is unrotated, so it
                // matches the size of the piece buffers allocated below.
                if (base_id == -1 && cam_pcs_item.PieceAngle == 0)
                {
                    base_id = i;
                }
                aoiPieceItem pcs_item = new aoiPieceItem();
                pcs_item.PieceID = cam_pcs_item.PieceID;
                pcs_item.PieceAngle = cam_pcs_item.PieceAngle;
                // The ROI origin comes from the CAM position in millimetres; the size starts as
                // the unrotated piece size.
                pcs_item.PanelPieceRoi = new Rectangle((int)(cam_pcs_item.PanelPieceRoiMM.X / recipe.CAMData.ResolutionMM), (int)(cam_pcs_item.PanelPieceRoiMM.Y / recipe.CAMData.ResolutionMM), recipe.PieceWidth, recipe.PieceHeight);
                // Pieces turned by 90 or 270 degrees take a transposed footprint on the panel, so
                // width and height swap: 2500x1800 becomes 1800x2500. Every other angle keeps the
                // unrotated size.
                if (pcs_item.PieceAngle == 90 || pcs_item.PieceAngle == 270)
                {
                    pcs_item.PanelPieceRoi.Width = recipe.PieceHeight;
                    pcs_item.PanelPieceRoi.Height = recipe.PieceWidth;
                }
                else
                {
                    pcs_item.PanelPieceRoi.Width = recipe.PieceWidth;
                    pcs_item.PanelPieceRoi.Height = recipe.PieceHeight;
                }
                recipe.PieceAry[i] = pcs_item;
            }
            // Without a zero-angle piece there is no base image to learn from; the debug canvas,
            // allocated only under is_debug, is freed and the call fails.
            if (base_id == -1)
            {
                if (is_debug) MIL.MbufFree(mil_pcs_debug_img24);
                return false;
            }

            // Grouping below works in millimetres. The half-width across the axis being grouped is
            // a large fixed 100 mm, so it does not decide containment. Along the grouped axis it
            // is 10% of the base piece's width for columns or height for rows.
            float pcs_ext_dist_y = 100.0f;
            float pcs_ext_dist_x = recipe.CAMData.PieceAry[base_id].PanelPieceRoiMM.Width * 0.1f;
            float pcs_ext_dist_pitch_y = recipe.CAMData.PieceAry[base_id].PanelPieceRoiMM.Height * 0.1f;
            List<RectangleF> pcs_diff_list = new List<RectangleF>();
            List<RectangleF> pcs_diff_pitch_list = new List<RectangleF>();
            List<RectangleF> pcs_x_group_list = new List<RectangleF>();
            List<RectangleF> pcs_y_group_list = new List<RectangleF>();
            for (int i = 0; i < recipe.CAMData.PieceAry.Length; i++)
            {
                aoiCAMPieceItem cam_pcs_item = recipe.CAMData.PieceAry[i];
                // Zero-sized rectangles at the piece centre; the X zone varies only in X and the Y
                // zone only in Y, with the other coordinate fixed at 0.
                RectangleF pcs_x_zone = new RectangleF(cam_pcs_item.PanelPieceRoiMM.X + cam_pcs_item.PanelPieceRoiMM.Width / 2.0f, 0, 0, 0);
                RectangleF pcs_y_zone = new RectangleF(0, cam_pcs_item.PanelPieceRoiMM.Y + cam_pcs_item.PanelPieceRoiMM.Height / 2.0f, 0, 0);

                // After inflating, the X zone spans centreX ± pcs_ext_dist_x and Y from -100 to
                // 100; the Y zone spans X from -100 to 100 and centreY ± pcs_ext_dist_pitch_y.
                pcs_x_zone.Inflate(pcs_ext_dist_x, pcs_ext_dist_y);
                pcs_y_zone.Inflate(pcs_ext_dist_y, pcs_ext_dist_pitch_y);

                // RectangleF is a struct, so the lists keep these once-inflated zones even though
                // the locals are inflated again below.
                pcs_diff_list.Add(pcs_x_zone);
                pcs_diff_pitch_list.Add(pcs_y_zone);

                bool is_already_exist_x = false;
                bool is_already_exist_y = false;

                // A piece joins an existing column when that group rectangle fully contains its
                // zone.
                for (int st = 0; st < pcs_x_group_list.Count; st++)
                {
                    RectangleF x_item = pcs_x_group_list[st];
                    if (x_item.Contains(pcs_x_zone))
                    {
                        is_already_exist_x = true;
                        break;
                    }
                }

                // A new group is the zone inflated a second time, which doubles its half-widths.
                // Later zones fit inside it when their centres lie within pcs_ext_dist_x of this
                // centre. Example: a 40 mm base width gives 4 mm; the group from centre 20 spans
                // 12..28; a piece at 22 (zone 18..26) joins it, while one at 65 (zone 61..69)
                // starts a new column.
                if (!is_already_exist_x)
                {
                    pcs_x_zone.Inflate(pcs_ext_dist_x, pcs_ext_dist_y);
                    pcs_x_group_list.Add(pcs_x_zone);
                }

                // The same containment test for rows, using the Y zones and the pitch half-width.
                for (int st = 0; st < pcs_y_group_list.Count; st++)
                {
                    RectangleF y_item = pcs_y_group_list[st];
                    if (y_item.Contains(pcs_y_zone))
                    {
                        is_already_exist_y = true;
                        break;
                    }
                }

                if (!is_already_exist_y)
                {
                    pcs_y_zone.Inflate(pcs_ext_dist_y, pcs_ext_dist_pitch_y);
                    pcs_y_group_list.Add(pcs_y_zone);
                }
            }


            // The column and row counts are the numbers of distinct groups found.
            recipe.PieceNumX = pcs_x_group_list.Count;
            recipe.PieceNumY = pcs_y_group_list.Count;

            // Every X group has the same width and every Y group the same height, so sorting by
            // left or top edge is the same as sorting by centre. This numbers groups left to right
            // and top to bottom.
            pcs_x_group_list.Sort(CompareRectangleX);
            pcs_y_group_list.Sort(CompareRectangleY);

            // Every zone lies inside at least one group: either the one that already contained it
            // or the one created from it. The first match in sorted order gives the piece its XID
            // and YID.
            for (int i = 0; i < recipe.PieceAry.Length; i++)
            {
                aoiPieceItem pcs_item = recipe.PieceAry[i];
                RectangleF pcs_diff_item = pcs_diff_list[i];
                RectangleF pcs_diff_pitch_item = pcs_diff_pitch_list[i];

                for (int j = 0; j < pcs_x_group_list.Count; j++)
                {
                    RectangleF x_item = pcs_x_group_list[j];
                    if (x_item.Contains(pcs_diff_item))
                    {
                        pcs_item.PieceXID =j;
                        break;
                    }
                }
                for (int j = 0; j < pcs_y_group_list.Count; j++)
                {
                    RectangleF y_item = pcs_y_group_list[j];
                    if (y_item.Contains(pcs_diff_pitch_item))
                    {
                        pcs_item.PieceYID = j;
                        break;
                    }
                }
            }

            // The base piece ROI in panel pixels; because its angle is 0, its size equals
            // pcs_size.
            recipe.PanelBasePieceRoi = recipe.PieceAry[base_id].PanelPieceRoi;
            // Child buffer over the panel image that shares the panel's pixels. It is copied into
            // MILPieceImage8 and PieceImage before being freed at the end of this method.
            MIL_ID mil_pcs_img8 = MBB.AttachROI(recipe.CAMData.MILPanelImage8, recipe.PanelBasePieceRoi);
            // Wrapper read by GetImageProfile in both line stages and in TestWidth.
            MilImageData mil_pcs_img8_data = new MilImageData(mil_pcs_img8);

            // Gray level 128 splits bright from dark throughout the method; blobs under 50 pixels
            // are dropped.
            int comp_thd = 128;
            int ignore_pad_area = 50;

            MIL_ID mil_pcs_poly_img1 = MBB.AllocImage1(pcs_size);
            MIL_ID mil_pcs_pad_img1 = MBB.AllocImage1(pcs_size);
            MIL_ID mil_pcs_ground_img1 = MBB.AllocImage1(pcs_size);

            // 1-bit mask of the piece outline; the pad and ground masks are ANDed with it, so only
            // pixels inside the polygon count.
            aoiProcess.FillPolygon(mil_pcs_poly_img1, recipe.PiecePolygon, true);

            // Strictly above 128 is bright (circuit) and strictly below is dark (base); pixels
            // equal to 128 fall into neither mask.
            MIL.MimBinarize(mil_pcs_img8, mil_pcs_pad_img1, MIL.M_FIXED + MIL.M_GREATER, comp_thd, MIL.M_NULL);
            MIL.MimBinarize(mil_pcs_img8, mil_pcs_ground_img1, MIL.M_FIXED + MIL.M_LESS, comp_thd, MIL.M_NULL);
            MIL.MimArith(mil_pcs_pad_img1, mil_pcs_poly_img1, mil_pcs_pad_img1, MIL.M_AND);
            MIL.MimArith(mil_pcs_ground_img1, mil_pcs_poly_img1, mil_pcs_ground_img1, MIL.M_AND);

            List<aoiBlobItem> blob_pad_item_list = aoiProcess.DoBlob(mil_pcs_pad_img1, true);
            List<aoiBlobItem> blob_ground_item_list = aoiProcess.DoBlob(mil_pcs_ground_img1, true);

            // Clearing makes a repeated call replace these lists instead of adding to them.
            recipe.PieceCircuitItems.Clear();
            recipe.PieceBaseItems.Clear();
            recipe.PieceEdgeItems.Clear();
            recipe.PieceLineWidthItems.Clear();
            recipe.PieceLineDistItems.Clear();

            // Bright blobs become circuit items. The type tests run in order, and the first one
            // that holds decides the type.
            for (int i = 0; i < blob_pad_item_list.Count; i++)
            {
                aoiBlobItem blob_pad_item = blob_pad_item_list[i];
                if (blob_pad_item.Area >= ignore_pad_area)
                {
                    aoiCircuitItem circuit_item = new aoiCircuitItem();

                    // Compact blobs count as round: a blob with one contour is a Circle, and one
                    // with more than one contour is a Ring.
                    if (blob_pad_item.Compactness <= proc_param.CircleCompactness)
                    {
                        circuit_item.CircuitType = aoiCircuitType.Circle;
                        if (blob_pad_item.Contours.Length > 1)
                        {
                            circuit_item.CircuitType = aoiCircuitType.Ring;
                        }
                    }
                    else if ((blob_pad_item.Area <= proc_param.PadAreaThd) && (blob_pad_item.Elongation <= proc_param.PadElongationThd))
                    {
                        // Reached only by blobs that are not compact enough; a small area together
                        // with low elongation makes a Pad.
                        circuit_item.CircuitType = aoiCircuitType.Pad;
                    }
                    else if (blob_pad_item.Breadth <= proc_param.ThinThickness)
                    {
                        // Among what remains, blobs no broader than ThinThickness are Thin and
                        // everything else is Ground.
                        circuit_item.CircuitType = aoiCircuitType.Thin;
                    }
                    else
                    {
                        circuit_item.CircuitType = aoiCircuitType.Ground;
                    }

                    if (is_debug)
                    {
                        // Dark grey stays only for a type outside the five listed.
                        Color clr = Color.FromArgb(10, 10, 10);

                        if (circuit_item.CircuitType == aoiCircuitType.Circle)
                        {
                            clr = Color.Cyan;
                        }
                        else if (circuit_item.CircuitType == aoiCircuitType.Ring)
                        {
                            clr = Color.Red;
                        }
                        else if (circuit_item.CircuitType == aoiCircuitType.Pad)
                        {
                            clr = Color.Purple;
                        }
                        else if (circuit_item.CircuitType == aoiCircuitType.Thin)
                        {
                            clr = Color.Tomato;
                        }
                        else if (circuit_item.CircuitType == aoiCircuitType.Ground)
                        {
                            clr = Color.Green;
                        }
                        // Paints the blob's contours filled in its type colour over the grey
                        // background.
                        aoiProcess.FillPolygon(mil_pcs_debug_img24, blob_pad_item.Contours, MIL.M_COLOR888(clr.R, clr.G, clr.B), MIL.M_COLOR888(200, 200, 200));
                    }

                    circuit_item.Centroid = blob_pad_item.Centroid;
                    circuit_item.Area = blob_pad_item.Area;
                    circuit_item.BoundingBox = blob_pad_item.BoundingBox;
                    // Each contour is simplified with PolygonSimplifyDistThd; the edge stage below
                    // walks these simplified vertices.
                    circuit_item.Contours = new PointF[blob_pad_item.Contours.Length][];
                    for (int j = 0; j < blob_pad_item.Contours.Length; j++)
                    {

                        circuit_item.Contours[j] = GEO.PolygonSimplify(blob_pad_item.Contours[j], proc_param.PolygonSimplifyDistThd);
                    }
                    // Index equals the item's position in PieceCircuitItems.
                    circuit_item.Index = recipe.PieceCircuitItems.Count;
                    recipe.PieceCircuitItems.Add(circuit_item);
                }
            }


            // Dark blobs inside the polygon become Base items with no further classification;
            // their Index counts within PieceBaseItems only.
            for (int i = 0; i < blob_ground_item_list.Count; i++)
            {
                aoiBlobItem blob_ground_item = blob_ground_item_list[i];
                if (blob_ground_item.Area >= ignore_pad_area)
                {
                    aoiCircuitItem circuit_item = new aoiCircuitItem();
                    circuit_item.CircuitType = aoiCircuitType.Base;
                    circuit_item.Centroid = blob_ground_item.Centroid;
                    circuit_item.Area = blob_ground_item.Area;
                    circuit_item.BoundingBox = blob_ground_item.BoundingBox;
                    circuit_item.Contours = new PointF[blob_ground_item.Contours.Length][];
                    for (int j = 0; j < blob_ground_item.Contours.Length; j++)
                    {

                        circuit_item.Contours[j] = GEO.PolygonSimplify(blob_ground_item.Contours[j], proc_param.PolygonSimplifyDistThd);
                    }
                    circuit_item.Index = recipe.PieceBaseItems.Count;
                    recipe.PieceBaseItems.Add(circuit_item);
                }
            }

            // Running counter over the items that produce edges.
            int pad_id = 0;
            foreach (aoiCircuitItem circuit_item in recipe.PieceCircuitItems)
            {
                // Circle and Ring items produce no edges.
                if (circuit_item.CircuitType == aoiCircuitType.Thin || circuit_item.CircuitType == aoiCircuitType.Ground || circuit_item.CircuitType == aoiCircuitType.Pad)
                {
                    for (int c = 0; c < circuit_item.Contours.Length; c++)
                    {
                        PointF[] circuit_gpts = circuit_item.Contours[c];
                        // Each pair of consecutive vertices is one edge. The loop stops one short
                        // of the end, so the last vertex only closes the final segment.
                        for (int i = 0; i < circuit_gpts.Length - 1; i++)
                        {
                            PointF linePt1 = circuit_gpts[i];
                            PointF linePt2 = circuit_gpts[i + 1];
                            PointF tvec = GEO.TangentVector(linePt1, linePt2);
                            PointF nvec = GEO.NormalVector(linePt1, linePt2);
                            double ldist = GEO.PointToPointDist(linePt1, linePt2);
                            PointF lineStartPt = linePt1;
                            PointF lineEndPt = linePt2;

                            aoiEndPointType eptStart = aoiEndPointType.Normal;
                            aoiEndPointType eptEnd = aoiEndPointType.Normal;

                            // Neighbour vertices wrap around as if the last point repeats the
                            // first: the first segment looks back to index Length-2, and the last
                            // looks forward to index 1. With p0..p4 and p4 equal to p0, segment
                            // p0-p1 uses p3 as its previous point and segment p3-p4 uses p1 as its
                            // next point.
                            PointF posVecPt1 = (i == 0) ? circuit_gpts[circuit_gpts.Length - 2] : circuit_gpts[i - 1];
                            PointF posVecPt2 = (i == (circuit_gpts.Length - 2)) ? circuit_gpts[1] : circuit_gpts[i + 2];

                            // Angle at the start vertex (previous, start, end) and at the end
                            // vertex (start, end, next).
                            double angle1 = GEO.CalcAngle(posVecPt1, linePt1, linePt2);
                            double angle2 = GEO.CalcAngle(linePt1, linePt2, posVecPt2);

                            // Values above 180 are folded below zero, then replaced by 180 minus
                            // the value. A CalcAngle result of 180 becomes 0, 90 stays 90, and 270
                            // becomes -90 and then 270.
                            if (angle1 > 180) { angle1 -= 360; }
                            if (angle2 > 180) { angle2 -= 360; }

                            angle1 = 180 - angle1;
                            angle2 = 180 - angle2;

                            // A value above the reflex limit gives Reflex. Otherwise the inferior
                            // limits are tried from heavy to light, so each band is reachable only
                            // if the limits rise in that order. Anything above the light limit
                            // stays Normal.
                            if (angle1 > proc_param.EdgeEndPointReflexAngle)
                            {
                                eptStart = aoiEndPointType.Reflex;
                            }
                            else if (angle1 <= proc_param.EdgeEndPointInferiorHeavyAngle)
                            {
                                eptStart = aoiEndPointType.InferiorHeavy;
                            }
                            else if (angle1 <= proc_param.EdgeEndPointInferiorMidiumAngle)
                            {
                                eptStart = aoiEndPointType.InferiorMidium;
                            }
                            else if (angle1 <= proc_param.EdgeEndPointInferiorLightAngle)
                            {
                                eptStart = aoiEndPointType.InferiorLight;
                            }

                            if (angle2 > proc_param.EdgeEndPointReflexAngle)
                            {
                                eptEnd = aoiEndPointType.Reflex;
                            }
                            else if (angle2 <= proc_param.EdgeEndPointInferiorHeavyAngle)
                            {
                                eptEnd = aoiEndPointType.InferiorHeavy;
                            }
                            else if (angle2 <= proc_param.EdgeEndPointInferiorMidiumAngle)
                            {
                                eptEnd = aoiEndPointType.InferiorMidium;
                            }
                            else if (angle2 <= proc_param.EdgeEndPointInferiorLightAngle)
                            {
                                eptEnd = aoiEndPointType.InferiorLight;
                            }


                            // ID is the edge's position when added; it is renumbered at the end
                            // after short edges are removed.
                            aoiEdgeItem edge_item = new aoiEdgeItem();
                            edge_item.ID = recipe.PieceEdgeItems.Count;
                            // Only pad edges carry pad_id, and all others get -1. Because pad_id
                            // counts every edge-producing item, the numbers on pad edges can have
                            // gaps.
                            if (circuit_item.CircuitType == aoiCircuitType.Pad)
                            {
                                edge_item.PadID = pad_id;
                            }
                            else
                            {
                                edge_item.PadID = -1;
                            }

                            if (circuit_item.CircuitType == aoiCircuitType.Thin)
                            {
                                edge_item.EdgeType = aoiEdgeType.Thin;
                            }
                            else if (circuit_item.CircuitType == aoiCircuitType.Pad)
                            {
                                edge_item.EdgeType = aoiEdgeType.Pad;
                            }
                            else
                            {
                                edge_item.EdgeType = aoiEdgeType.Ground;
                            }

                            edge_item.PointStart = lineStartPt;
                            edge_item.PointEnd = lineEndPt;
                            edge_item.EndPointTypeStart = eptStart;
                            edge_item.EndPointTypeEnd = eptEnd;

                            recipe.PieceEdgeItems.Add(edge_item);

                            if (is_debug)
                            {
                                MIL.MgraColor(MIL.M_DEFAULT, MIL.M_COLOR888(255, 255, 50));
                                MIL.MgraLine(MIL.M_DEFAULT, mil_pcs_debug_img24, lineStartPt.X, lineStartPt.Y, lineEndPt.X, lineEndPt.Y);
                            }
                        }
                    }
                    // Incremented once per item, after all of its contours.
                    pad_id++;

                }
            }

            // Width stage: dots on each bright trace's middle go into mil_pcs_line_width. Accepted
            // segments are outlined in mil_pcs_line_width_filter so that later segments touching
            // them are skipped.
            MIL_ID mil_pcs_line_width = MBB.AllocImage1(pcs_size);
            MIL_ID mil_pcs_line_width_filter = MBB.AllocImage1(pcs_size);
            MIL_ID mil_pcs_line_width_temp1 = MBB.AllocImage1(pcs_size);
            MIL.MbufCopy(mil_pcs_pad_img1, mil_pcs_line_width_temp1);

            MIL_ID mil_pcs_line_width_temp2 = MIL.M_NULL;
            MIL_ID mil_pcs_line_width_temp3 = MIL.M_NULL;
            if (is_debug)
            {
                mil_pcs_line_width_temp2 = MBB.AllocImage1(pcs_size);
                mil_pcs_line_width_temp3 = MBB.AllocImage1(pcs_size);
            }

            // Every edge is probed, including those shorter than EdgeMinLength, which are removed
            // only at the end.
            foreach (aoiEdgeItem edge_item in recipe.PieceEdgeItems)
            {
                // Edges with no more than twice LineWidthFilterEndPointDist samples are skipped.
                // On longer edges, the samples within that many of either end are not probed.
                PointF[] ps = GEO.InterpolatePoints(edge_item.PointStart, edge_item.PointEnd);
                if (ps.Length > proc_param.LineWidthFilterEndPointDist * 2)
                {
                    PointF nv = GEO.NormalVector(edge_item.PointStart, edge_item.PointEnd);
                    for (int i = proc_param.LineWidthFilterEndPointDist; i < ps.Length - proc_param.LineWidthFilterEndPointDist; i++)
                    {
                        PointF pt = ps[i];
                        // The profile runs along the negative normal, from LineWidthMinWidth to
                        // LineWidthMaxWidth away from the edge point.
                        PointF pt1 = GEO.ExtendVector(pt, nv, -proc_param.LineWidthMinWidth);
                        PointF pt2 = GEO.ExtendVector(pt, nv, -proc_param.LineWidthMaxWidth);

                        float[] line_profile = null;

                        line_profile = aoiProcess.GetImageProfile(mil_pcs_img8_data, pt1, pt2);

                        int line_width = 0;

                        // The first sample below the threshold marks the far side of the bright
                        // trace. Example: MinWidth 5 and the first dark sample at j = 3 give a
                        // width of 3 + 5 - 1 = 7.
                        for (int j = 0; j < line_profile.Length; j++)
                        {
                            if (line_profile[j] < comp_thd)
                            {
                                line_width = j + proc_param.LineWidthMinWidth - 1;
                                break;
                            }
                        }

                        // Zero means no dark sample was found (or a computed width of 0), so
                        // nothing is drawn. The dot sits half the width inside the trace, on its
                        // centre line.
                        if (line_width > 0)
                        {
                            PointF pts = GEO.ExtendVector(pt, nv, -line_width / 2.0f);
                            MIL.MgraDot(MIL.M_DEFAULT, mil_pcs_line_width, pts.X, pts.Y);
                        }
                    }
                }
            }

            // Closing joins nearby dots into continuous traces; thinning then reduces them to thin
            // centre lines whose contours give the segments below.
            MIL.MimClose(mil_pcs_line_width, mil_pcs_line_width, 2, MIL.M_BINARY);
            MIL.MimThin(mil_pcs_line_width, mil_pcs_line_width, -1, MIL.M_BINARY);

            // Each blob contour of the centre lines is simplified into a polyline.
            List<aoiBlobItem> line_width_blob_item_list=aoiProcess.DoBlob(mil_pcs_line_width, true);

            foreach (aoiBlobItem blob_item in line_width_blob_item_list)
            {
                for (int c = 0; c < blob_item.Contours.Length; c++)
                {
                    PointF[] ps_line = GEO.PolygonSimplify(blob_item.Contours[c], proc_param.PolygonSimplifyDistThd);
                    // Contours that simplify to fewer than 3 points are skipped.
                    if (ps_line.Length >= 3)
                    {
                        if (is_debug)
                        {
                            double[] xs_line = new double[ps_line.Length];
                            double[] ys_line = new double[ps_line.Length];
                            for (int i = 0; i < ps_line.Length; i++)
                            {
                                xs_line[i] = ps_line[i].X;
                                ys_line[i] = ps_line[i].Y;
                            }
                            MIL.MgraColor(MIL.M_DEFAULT, MIL.M_COLOR_WHITE);
                            MIL.MgraLines(MIL.M_DEFAULT, mil_pcs_line_width_temp2, ps_line.Length, xs_line, ys_line, MIL.M_NULL, MIL.M_NULL, MIL.M_POLYLINE);
                        }

                        List<TempLineItem> temp_line_list = new List<TempLineItem>();

                        // Only segments at least LineWidthMinLength long are kept.
                        for (int i = 0; i < ps_line.Length - 1; i++)
                        {
                            PointF linePt1 = ps_line[i];
                            PointF linePt2 = ps_line[i + 1];
                            double ldist = GEO.PointToPointDist(linePt1, linePt2);
                            if (ldist >= proc_param.LineWidthMinLength)
                            {
                                temp_line_list.Add(new TempLineItem(linePt1, linePt2, ldist));
                            }
                        }

                        // Longest first, so long segments are accepted and outlined in the filter
                        // image before shorter ones are tested against it.
                        temp_line_list.Sort(TempLineItem.CompareLength);

                        for (int i = 0; i < temp_line_list.Count; i++)
                        {
                            TempLineItem temp_line_item = temp_line_list[i];
                            PointF lineStartPt = temp_line_item.PointStart;
                            PointF lineEndPt = temp_line_item.PointEnd;
                            aoiEndPointType eptStart = aoiEndPointType.Normal;
                            aoiEndPointType eptEnd = aoiEndPointType.Normal;

                            double ldist = temp_line_item.Length;
                            // linev is the segment normal; checkv, the normal turned left, is the
                            // step direction taken from the start point.
                            PointF linev = GEO.NormalVector(lineStartPt, lineEndPt);
                            PointF checkv = GEO.VectorTurnLeft(linev, 1.0f);
                            // Three check points at a quarter, a half and three quarters of the
                            // length: ldist 40 puts them 10, 20 and 30 pixels out, with the
                            // distances truncated to int.
                            int checkPts_num = 3;
                            double checkPts_dist = 1.0 / (checkPts_num + 1);
                            PointF[] checkPts = new PointF[checkPts_num];

                            bool isOkTouchTest = false;
                            for (int ci = 0; ci < checkPts.Length; ci++)
                            {
                                checkPts[ci] = GEO.ExtendVector(lineStartPt, checkv, (int)(ldist * checkPts_dist * (ci + 1)));
                                // A check point landing on a set pixel of the filter image means
                                // this segment touches an earlier accepted outline, and the
                                // segment is skipped.
                                if (aoiProcess.GetImage1Value(mil_pcs_line_width_filter, Point.Round(checkPts[ci])) != 0)
                                {
                                    isOkTouchTest = true;
                                    break;
                                }
                            }
                            if (!isOkTouchTest)
                            {
                                // Width at each check point, probed both ways along the normal
                                // from half the minimum to half the maximum width, searching
                                // bright to dark.
                                double[] widthd = TestWidth(checkPts, linev, proc_param.LineWidthMinWidth / 2.0f, proc_param.LineWidthMaxWidth / 2.0f, mil_pcs_img8_data, comp_thd, aoiProcess.FindEdgeType.White_to_Black);
                                // The middle of the three widths is the reference width.
                                double cwidth = widthd[widthd.Length / 2];
                                bool isbad = false;
                                // A non-positive width means one side found no edge, and the
                                // segment is rejected.
                                for (int z = 0; z < widthd.Length; z++)
                                {
                                    if (widthd[z] <= 0)
                                    {
                                        isbad = true;
                                        break;
                                    }
                                }

                                if (!isbad)
                                {
                                    // Extra probes run past each end by
                                    // LineWidthExamExrendDiffDist along the segment direction. A
                                    // width that differs from the reference by more than 3 pixels
                                    // marks that end Alarm. A probe with no edge on one side gives
                                    // minus infinity, so it always alarms.
                                    PointF extendVecPt1 = GEO.ExtendVector(lineStartPt, checkv, -proc_param.LineWidthExamExrendDiffDist);
                                    double[] extend_widthd = TestWidth(GEO.InterpolatePoints(lineStartPt, extendVecPt1), linev, proc_param.LineWidthMinWidth / 2.0f, proc_param.LineWidthMaxWidth / 2.0f, mil_pcs_img8_data, comp_thd, aoiProcess.FindEdgeType.White_to_Black);
                                    PointF extendVecPt2 = GEO.ExtendVector(lineEndPt, checkv, proc_param.LineWidthExamExrendDiffDist);
                                    double[] extend_widthd2 = TestWidth(GEO.InterpolatePoints(lineEndPt, extendVecPt2), linev, proc_param.LineWidthMinWidth / 2.0f, proc_param.LineWidthMaxWidth / 2.0f, mil_pcs_img8_data, comp_thd, aoiProcess.FindEdgeType.White_to_Black);

                                    bool isbad_extend = false;
                                    bool isbad_extend2 = false;
                                    for (int z = 0; z < extend_widthd.Length; z++)
                                    {
                                        if (Math.Abs(extend_widthd[z] - cwidth) > 3)
                                        {
                                            isbad_extend = true;
                                            break;
                                        }
                                    }
                                    for (int z = 0; z < extend_widthd2.Length; z++)
                                    {
                                        if (Math.Abs(extend_widthd2[z] - cwidth) > 3)
                                        {
                                            isbad_extend2 = true;
                                            break;
                                        }
                                    }
                                    if (isbad_extend)
                                    {
                                        eptStart = aoiEndPointType.Alarm;
                                    }
                                    if (isbad_extend2)
                                    {
                                        eptEnd = aoiEndPointType.Alarm;
                                    }

                                    // ID is the position in PieceLineWidthItems. CheckWidthStart
                                    // and CheckWidthEnd are the quarter and three-quarter widths,
                                    // not widths at the end points.
                                    aoiLineCheckItem chk_item = new aoiLineCheckItem();
                                    chk_item.ID = recipe.PieceLineWidthItems.Count;
                                    chk_item.PointStart = lineStartPt;
                                    chk_item.PointEnd = lineEndPt;
                                    chk_item.EndPointTypeStart = eptStart;
                                    chk_item.EndPointTypeEnd = eptEnd;

                                    chk_item.CheckWidth = cwidth;
                                    chk_item.CheckWidthStart = widthd[0];
                                    chk_item.CheckWidthEnd = widthd[widthd.Length - 1];

                                    recipe.PieceLineWidthItems.Add(chk_item);

                                    if (is_debug)
                                    {
                                        MIL.MgraColor(MIL.M_DEFAULT, MIL.M_COLOR_WHITE);
                                        MIL.MgraLine(MIL.M_DEFAULT, mil_pcs_line_width_temp3, lineStartPt.X, lineStartPt.Y, lineEndPt.X, lineEndPt.Y);

                                        MIL.MgraColor(MIL.M_DEFAULT, MIL.M_COLOR888(50, 255, 255));
                                        MIL.MgraLine(MIL.M_DEFAULT, mil_pcs_debug_img24, lineStartPt.X, lineStartPt.Y, lineEndPt.X, lineEndPt.Y);
                                    }

                                    // Closed outline 10 pixels to each side of the segment along
                                    // the normal, drawn as lines (not filled) into the filter
                                    // image.
                                    PointF[] testPolygon = new PointF[5];
                                    testPolygon[0] = GEO.ExtendVector(lineStartPt, linev, 10.0f);
                                    testPolygon[1] = GEO.ExtendVector(lineStartPt, linev, -10.0f);
                                    testPolygon[2] = GEO.ExtendVector(lineEndPt, linev, -10.0f);
                                    testPolygon[3] = GEO.ExtendVector(lineEndPt, linev, 10.0f);
                                    testPolygon[4] = testPolygon[0];
                                    double[] xs_test = new double[5];
                                    double[] ys_test = new double[5];
                                    for (int ii = 0; ii < 5; ii++)
                                    {
                                        xs_test[ii] = testPolygon[ii].X;
                                        ys_test[ii] = testPolygon[ii].Y;
                                    }
                                    MIL.MgraColor(MIL.M_DEFAULT, MIL.M_COLOR_WHITE);
                                    MIL.MgraLines(MIL.M_DEFAULT, mil_pcs_line_width_filter, 5, xs_test, ys_test, MIL.M_NULL, MIL.M_NULL, MIL.M_POLYLINE);
                                }
                            }
                        }
                    }
                }
            }

            // Debug dumps of the dot image, the filter outlines, the simplified polylines and the
            // accepted segments.
            if (is_debug)
            {
                MIL.MbufSave(debug_dump_path + "\\mil_pcs_line_width_step1_img1.tif", mil_pcs_line_width);
                MIL.MbufSave(debug_dump_path + "\\mil_pcs_line_width_step2_img1.tif", mil_pcs_line_width_filter);
                MIL.MbufSave(debug_dump_path + "\\mil_pcs_line_width_temp1_img1.tif", mil_pcs_line_width_temp2);
                MIL.MbufSave(debug_dump_path + "\\mil_pcs_line_width_temp2_img1.tif", mil_pcs_line_width_temp3);
            }

            // The width stage buffers are no longer needed; the polygon, pad and ground masks and
            // the piece ROI stay until the end.
            MIL.MbufFree(mil_pcs_line_width);
            MIL.MbufFree(mil_pcs_line_width_filter);
            MIL.MbufFree(mil_pcs_line_width_temp1);

            if (is_debug)
            {
                MIL.MbufFree(mil_pcs_line_width_temp2);
                MIL.MbufFree(mil_pcs_line_width_temp3);
            }


            // Gap stage, built like the width stage but probing the dark gap on the positive
            // normal side and searching dark to bright.
            MIL_ID mil_pcs_line_dist = MBB.AllocImage1(pcs_size);
            MIL_ID mil_pcs_line_dist_filter = MBB.AllocImage1(pcs_size);
            MIL_ID mil_pcs_line_dist_temp1 = MIL.M_NULL;
            MIL_ID mil_pcs_line_dist_temp2 = MIL.M_NULL;


            if (is_debug)
            {
                mil_pcs_line_dist_temp1 = MBB.AllocImage1(pcs_size);
                mil_pcs_line_dist_temp2 = MBB.AllocImage1(pcs_size);
            }

            foreach (aoiEdgeItem edge_item in recipe.PieceEdgeItems)
            {
                // Same end trimming as the width stage, using LineDistFilterEndPointDist.
                PointF[] ps = GEO.InterpolatePoints(edge_item.PointStart, edge_item.PointEnd);
                if (ps.Length > proc_param.LineDistFilterEndPointDist * 2)
                {
                    PointF nv = GEO.NormalVector(edge_item.PointStart, edge_item.PointEnd);
                    for (int i = proc_param.LineDistFilterEndPointDist; i < ps.Length - proc_param.LineDistFilterEndPointDist; i++)
                    {
                        PointF pt = ps[i];
                        // The profile runs along the positive normal, from LineDistMinWidth to
                        // LineDistMaxWidth away from the edge point.
                        PointF pt1 = GEO.ExtendVector(pt, nv, proc_param.LineDistMinWidth);
                        PointF pt2 = GEO.ExtendVector(pt, nv, proc_param.LineDistMaxWidth);

                        float[] line_profile = null;

                        line_profile = aoiProcess.GetImageProfile(mil_pcs_img8_data, pt1, pt2);

                        int line_dist = 0;

                        // The first sample above the threshold marks the next bright trace across
                        // the gap; with LineDistMinWidth 6 and j = 4 the distance is 4 + 6 - 1 =
                        // 9.
                        for (int j = 0; j < line_profile.Length; j++)
                        {
                            if (line_profile[j] > comp_thd)
                            {
                                line_dist = j + proc_param.LineDistMinWidth - 1;
                                break;
                            }
                        }

                        if (line_dist > 0)
                        {
                            // The dot sits half the gap out, on the gap's centre line.
                            PointF pts = GEO.ExtendVector(pt, nv, line_dist / 2.0f);
                            MIL.MgraDot(MIL.M_DEFAULT, mil_pcs_line_dist, pts.X, pts.Y);
                        }
                    }
                }
            }

            // Joins and thins the gap dots the same way as the width stage.
            MIL.MimClose(mil_pcs_line_dist, mil_pcs_line_dist, 2, MIL.M_BINARY);
            MIL.MimThin(mil_pcs_line_dist, mil_pcs_line_dist, -1, MIL.M_BINARY);

            List<aoiBlobItem> line_dist_blob_item_list = aoiProcess.DoBlob(mil_pcs_line_dist, true);

            foreach (aoiBlobItem blob_item in line_dist_blob_item_list)
            {
                for (int c = 0; c < blob_item.Contours.Length; c++)
                {
                    PointF[] ps_line = GEO.PolygonSimplify(blob_item.Contours[c], proc_param.PolygonSimplifyDistThd);
                    if (ps_line.Length >= 3)
                    {
                        if (is_debug)
                        {
                            double[] xs_line = new double[ps_line.Length];
                            double[] ys_line = new double[ps_line.Length];
                            for (int i = 0; i < ps_line.Length; i++)
                            {
                                xs_line[i] = ps_line[i].X;
                                ys_line[i] = ps_line[i].Y;
                            }
                            MIL.MgraColor(MIL.M_DEFAULT, MIL.M_COLOR_WHITE);
                            MIL.MgraLines(MIL.M_DEFAULT, mil_pcs_line_dist_temp1, ps_line.Length, xs_line, ys_line, MIL.M_NULL, MIL.M_NULL, MIL.M_POLYLINE);
                        }

                        List<TempLineItem> temp_line_list = new List<TempLineItem>();

                        for (int i = 0; i < ps_line.Length - 1; i++)
                        {
                            PointF linePt1 = ps_line[i];
                            PointF linePt2 = ps_line[i + 1];
                            PointF tvec = GEO.TangentVector(linePt1, linePt2);
                            double ldist = GEO.PointToPointDist(linePt1, linePt2);
                            // Segments shorter than LineDistMinLength are dropped.
                            if (ldist >= proc_param.LineDistMinLength)
                            {
                                temp_line_list.Add(new TempLineItem(linePt1, linePt2, ldist));
                            }
                        }

                        // Longest first, so longer gap segments claim the filter image first.
                        temp_line_list.Sort(TempLineItem.CompareLength);

                        for (int i = 0; i < temp_line_list.Count; i++)
                        {
                            TempLineItem temp_line_item = temp_line_list[i];
                            PointF lineStartPt = temp_line_item.PointStart;
                            PointF lineEndPt = temp_line_item.PointEnd;
                            aoiEndPointType eptStart = aoiEndPointType.Normal;
                            aoiEndPointType eptEnd = aoiEndPointType.Normal;

                            double ldist = temp_line_item.Length;
                            PointF linev = GEO.NormalVector(lineStartPt, lineEndPt);
                            PointF checkv = GEO.VectorTurnLeft(linev, 1.0f);
                            int checkPts_num = 3;
                            double checkPts_dist = 1.0 / (checkPts_num + 1);
                            PointF[] checkPts = new PointF[checkPts_num];
                            bool isOkTouchTest = false;
                            for (int ci = 0; ci < checkPts.Length; ci++)
                            {
                                checkPts[ci] = GEO.ExtendVector(lineStartPt, checkv, (int)(ldist * checkPts_dist * (ci + 1)));
                                // Touch test against the outlines of gap segments already
                                // accepted.
                                if (aoiProcess.GetImage1Value(mil_pcs_line_dist_filter, Point.Round(checkPts[ci])) != 0)
                                {
                                    isOkTouchTest = true;
                                    break;
                                }
                            }

                            if (!isOkTouchTest)
                            {
                                // Gap width at each check point, probed dark to bright on both
                                // sides.
                                double[] widthd = TestWidth(checkPts, linev, proc_param.LineDistMinWidth / 2.0f, proc_param.LineDistMaxWidth / 2.0f, mil_pcs_img8_data, comp_thd, aoiProcess.FindEdgeType.Black_to_White);
                                double cwidth = widthd[widthd.Length / 2];
                                bool isbad = false;
                                for (int z = 0; z < widthd.Length; z++)
                                {
                                    if (widthd[z] <= 0)
                                    {
                                        isbad = true;
                                        break;
                                    }
                                }

                                if (!isbad)
                                {
                                    // End alarms work as in the width stage, using
                                    // LineDistExamExrendDiffDist and the same 3-pixel tolerance.
                                    PointF extendVecPt1 = GEO.ExtendVector(lineStartPt, checkv, -proc_param.LineDistExamExrendDiffDist);
                                    double[] extend_widthd = TestWidth(GEO.InterpolatePoints(lineStartPt, extendVecPt1), linev, proc_param.LineDistMinWidth / 2.0f, proc_param.LineDistMaxWidth / 2.0f, mil_pcs_img8_data, comp_thd, aoiProcess.FindEdgeType.Black_to_White);
                                    PointF extendVecPt2 = GEO.ExtendVector(lineEndPt, checkv, proc_param.LineDistExamExrendDiffDist);
                                    double[] extend_widthd2 = TestWidth(GEO.InterpolatePoints(lineEndPt, extendVecPt2), linev, proc_param.LineDistMinWidth / 2.0f, proc_param.LineDistMaxWidth / 2.0f, mil_pcs_img8_data, comp_thd, aoiProcess.FindEdgeType.Black_to_White);

                                    bool isbad_extend = false;
                                    bool isbad_extend2 = false;
                                    for (int z = 0; z < extend_widthd.Length; z++)
                                    {
                                        if (Math.Abs(extend_widthd[z] - cwidth) > 3)
                                        {
                                            isbad_extend = true;
                                            break;
                                        }
                                    }
                                    for (int z = 0; z < extend_widthd2.Length; z++)
                                    {
                                        if (Math.Abs(extend_widthd2[z] - cwidth) > 3)
                                        {
                                            isbad_extend2 = true;
                                            break;
                                        }
                                    }
                                    if (isbad_extend)
                                    {
                                        eptStart = aoiEndPointType.Alarm;
                                    }
                                    if (isbad_extend2)
                                    {
                                        eptEnd = aoiEndPointType.Alarm;
                                    }

                                    aoiLineCheckItem chk_item = new aoiLineCheckItem();
                                    // ID is the position in PieceLineDistItems.
                                    chk_item.ID = recipe.PieceLineDistItems.Count;
                                    chk_item.PointStart = lineStartPt;
                                    chk_item.PointEnd = lineEndPt;
                                    chk_item.EndPointTypeStart = eptStart;
                                    chk_item.EndPointTypeEnd = eptEnd;

                                    chk_item.CheckWidth = cwidth;
                                    chk_item.CheckWidthStart = widthd[0];
                                    chk_item.CheckWidthEnd = widthd[widthd.Length - 1];

                                    recipe.PieceLineDistItems.Add(chk_item);

                                    if (is_debug)
                                    {
                                        MIL.MgraColor(MIL.M_DEFAULT, MIL.M_COLOR_WHITE);
                                        MIL.MgraLine(MIL.M_DEFAULT, mil_pcs_line_dist_temp2, lineStartPt.X, lineStartPt.Y, lineEndPt.X, lineEndPt.Y);

                                        MIL.MgraColor(MIL.M_DEFAULT, MIL.M_COLOR888(255, 50, 255));
                                        MIL.MgraLine(MIL.M_DEFAULT, mil_pcs_debug_img24, lineStartPt.X, lineStartPt.Y, lineEndPt.X, lineEndPt.Y);
                                    }

                                    // Outline into the gap filter image, so shorter gap segments
                                    // crossing it are skipped.
                                    PointF[] testPolygon = new PointF[5];
                                    testPolygon[0] = GEO.ExtendVector(lineStartPt, linev, 10.0f);
                                    testPolygon[1] = GEO.ExtendVector(lineStartPt, linev, -10.0f);
                                    testPolygon[2] = GEO.ExtendVector(lineEndPt, linev, -10.0f);
                                    testPolygon[3] = GEO.ExtendVector(lineEndPt, linev, 10.0f);
                                    testPolygon[4] = testPolygon[0];
                                    double[] xs_test = new double[5];
                                    double[] ys_test = new double[5];
                                    for (int ii = 0; ii < 5; ii++)
                                    {
                                        xs_test[ii] = testPolygon[ii].X;
                                        ys_test[ii] = testPolygon[ii].Y;
                                    }
                                    MIL.MgraColor(MIL.M_DEFAULT, MIL.M_COLOR_WHITE);
                                    MIL.MgraLines(MIL.M_DEFAULT, mil_pcs_line_dist_filter, 5, xs_test, ys_test, MIL.M_NULL, MIL.M_NULL, MIL.M_POLYLINE);
                                }
                            }
                        }
                    }
                }
            }

            if (is_debug)
            {
                MIL.MbufSave(debug_dump_path + "\\mil_pcs_line_dist_step1_img1.tif", mil_pcs_line_dist);
                MIL.MbufSave(debug_dump_path + "\\mil_pcs_line_dist_step2_img1.tif", mil_pcs_line_dist_filter);
                MIL.MbufSave(debug_dump_path + "\\mil_pcs_line_dist_temp1_img1.tif", mil_pcs_line_dist_temp1);
                MIL.MbufSave(debug_dump_path + "\\mil_pcs_line_dist_temp2_img1.tif", mil_pcs_line_dist_temp2);
            }

            // The composite image with circuit colours, edges and accepted segments is saved last,
            // after both stages have drawn into it.
            if (is_debug)
            {
                MIL.MbufSave(debug_dump_path + "\\mil_pcs_debug_img24.tif", mil_pcs_debug_img24);
            }
            MIL.MbufFree(mil_pcs_line_dist);
            MIL.MbufFree(mil_pcs_line_dist_filter);
            if (is_debug)
            {
                MIL.MbufFree(mil_pcs_line_dist_temp1);
                MIL.MbufFree(mil_pcs_line_dist_temp2);
                MIL.MbufFree(mil_pcs_debug_img24);
            }
            // Drops edges shorter than EdgeMinLength. Each ID is set to the current index before
            // the test, and after a removal i steps back so the next edge takes the same index.
            // Surviving edges therefore end with an ID equal to their position.
            for (int i = 0; i < recipe.PieceEdgeItems.Count; i++)
            {
                aoiEdgeItem edge_item = recipe.PieceEdgeItems[i];
                edge_item.ID = i;
                if (edge_item.Length< proc_param.EdgeMinLength)
                {
                    recipe.PieceEdgeItems.RemoveAt(i);
                    i--;
                }
            }
            // An owned copy of the base piece image, needed because mil_pcs_img8 is only a child
            // of the panel image and is freed below.
            recipe.MILPieceImage8 = mjMILUtility.MilBuffer.AllocImage8(recipe.PanelBasePieceRoi.Size);
            MIL.MbufCopy(mil_pcs_img8, recipe.MILPieceImage8);

            // A managed 8-bit indexed bitmap of the same piece pixels.
            recipe.PieceImage = mjMILUtility.MilBuffer.ToManagedBitmap(mil_pcs_img8, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);

            // Ignore regions come from the CAM mask only when one is given. PieceIgnoreItems is
            // cleared only in this branch; without a mask it keeps its earlier contents.
            if (recipe.CAMData.MILPieceMaskImage8 != MIL.M_NULL)
            {
                MIL_ID mil_pcs_ignore_img1 = mjMILUtility.MilBuffer.AllocImage1(recipe.PanelBasePieceRoi.Size);
                Size mil_pcs_mask_img8_size = mjMILUtility.MilBuffer.GetImageSize(recipe.CAMData.MILPieceMaskImage8);
                Rectangle mil_pcs_mask_img8_rect = new Rectangle(0, 0, mil_pcs_mask_img8_size.Width, mil_pcs_mask_img8_size.Height);
                // Binarization is limited to the overlap of the piece size and the mask size, so a
                // smaller mask covers only the top-left part of the piece.
                Rectangle real_roi = new Rectangle(0, 0, recipe.PanelBasePieceRoi.Width, recipe.PanelBasePieceRoi.Height);

                real_roi = Rectangle.Intersect(real_roi, mil_pcs_mask_img8_rect);

                MIL_ID mil_pcs_mask_img8_roi = mjMILUtility.MilBuffer.AttachROI(recipe.CAMData.MILPieceMaskImage8, real_roi);
                MIL_ID mil_pcs_ignore_img1_roi = mjMILUtility.MilBuffer.AttachROI(mil_pcs_ignore_img1, real_roi);

                // Mask pixels at or above 128 mark regions to ignore.
                MIL.MimBinarize(mil_pcs_mask_img8_roi, mil_pcs_ignore_img1_roi, MIL.M_FIXED + MIL.M_GREATER_OR_EQUAL, 128, MIL.M_NULL);

                // The child ROIs are freed before blob analysis runs on the parent ignore image,
                // which keeps the binarized pixels.
                MIL.MbufFree(mil_pcs_mask_img8_roi);
                MIL.MbufFree(mil_pcs_ignore_img1_roi);
                List<aoiBlobItem> blob_ignore_item_list = aoiProcess.DoBlob(mil_pcs_ignore_img1, true);
                MIL.MbufFree(mil_pcs_ignore_img1);

                recipe.PieceIgnoreItems.Clear();
                for (int i = 0; i < blob_ignore_item_list.Count; i++)
                {
                    aoiBlobItem blob_ignore_item = blob_ignore_item_list[i];
                    // The same 50-pixel area floor as for circuit blobs.
                    if (blob_ignore_item.Area >= ignore_pad_area)
                    {
                        aoiCircuitItem circuit_item = new aoiCircuitItem();
                        circuit_item.CircuitType = aoiCircuitType.Ignore;
                        circuit_item.Centroid = blob_ignore_item.Centroid;
                        circuit_item.Area = blob_ignore_item.Area;
                        circuit_item.BoundingBox = blob_ignore_item.BoundingBox;
                        circuit_item.Contours = new PointF[blob_ignore_item.Contours.Length][];
                        for (int j = 0; j < blob_ignore_item.Contours.Length; j++)
                        {

                            circuit_item.Contours[j] = GEO.PolygonSimplify(blob_ignore_item.Contours[j], proc_param.PolygonSimplifyDistThd);
                        }
                        circuit_item.Index = recipe.PieceIgnoreItems.Count;
                        recipe.PieceIgnoreItems.Add(circuit_item);
                    }
                }
            }

            // The shared masks and the piece ROI are freed last, after mil_pcs_img8 was copied
            // into MILPieceImage8 and PieceImage.
            MIL.MbufFree(mil_pcs_poly_img1);
            MIL.MbufFree(mil_pcs_pad_img1);
            MIL.MbufFree(mil_pcs_ground_img1);
            MIL.MbufFree(mil_pcs_img8);

            return true;
        }

        /// <summary>
        /// Builds match templates from recipe.MILPieceImage8, so LearnRecipe must have set that
        /// image first. For each match item it resets the item, stores an inverted copy of its ROI
        /// in MilMatchImage8, and adds the contours of blobs found in that ROI. Always returns
        /// true.
        /// </summary>
        public static bool LearnMatchItem(aoiRecipe recipe, aoiProcessParam proc_param)
        {
            MIL_ID mil_pcs_img8 = recipe.MILPieceImage8;

            for (int i = 0; i < recipe.PieceMatchItems.Count; i++)
            {
                aoiPieceMatchItem pcs_match_item = recipe.PieceMatchItems[i];
                // Index is realigned to the item's list position.
                pcs_match_item.Index = i;
                pcs_match_item.Reset();
                // Child ROI of the piece image, freed at the end of the iteration.
                MIL_ID mil_pcs_match_img8 = MBB.AttachROI(mil_pcs_img8, pcs_match_item.PieceRoi);
                pcs_match_item.MilMatchImage8 = MBB.AllocImage8(pcs_match_item.PieceRoi.Size);
                MIL.MbufCopy(mil_pcs_match_img8, pcs_match_item.MilMatchImage8);

                // Only the stored copy is inverted; the blob search below still runs on the
                // uninverted ROI.
                MIL.MimArith(pcs_match_item.MilMatchImage8, MIL.M_NULL, pcs_match_item.MilMatchImage8, MIL.M_NOT);

                List<aoiBlobItem> blob_pad_item_list = aoiProcess.DoBlob(mil_pcs_match_img8, true);

                foreach (aoiBlobItem blobItem in blob_pad_item_list)
                {
                    // One entry per blob, each holding that blob's contour array.
                    pcs_match_item.ContoursList.Add(blobItem.Contours);
                }
                MIL.MbufFree(mil_pcs_match_img8);
            }

            return true;

        }

        /// <summary>
        /// Splits the panel into vertical strips one frame wide and assigns pieces to them. Needs
        /// PieceAry, PieceXID, PieceYID and PieceNumY from LearnRecipe, plus the frame size,
        /// resolutions and offset held in the recipe. Sets FrameNumY, StripList, FrameNumX and
        /// PanelRoi, and always returns true.
        /// </summary>
        public static bool LearnStrip(aoiRecipe recipe, aoiProcessParam proc_param)
        {
            Point panel_offset = recipe.PanelOffset;
            // Panel height in Y pixels, rounded to nearest by adding 0.5 before truncation, plus a
            // border at the top and at the bottom.
            int panel_total_height = (int)((recipe.PanelHeightMM / recipe.ResolutionYMM) + 0.5f);
            panel_total_height += recipe.FrameBorderSize * 2;

            // Ceiling division: 10500 pixels with 4000-pixel frames gives 2 remainder 2500, so 3
            // frames.
            recipe.FrameNumY = panel_total_height / recipe.FrameSize.Height;

            if (panel_total_height%recipe.FrameSize.Height!=0)
            {
                recipe.FrameNumY += 1;
            }

            List<int> x_pos_list = new List<int>();
            List<int[]> x_id_list = new List<int[]>();

            List<Rectangle> pcs_rect_list = new List<Rectangle>();

            // Only top-row pieces (YID 0) are used to lay out the strips.
            for (int i = 0; i < recipe.PieceAry.Length; i++)
            {
                aoiPieceItem pcs_item = recipe.PieceAry[i];
                if (pcs_item.PieceYID == 0)
                {
                    pcs_rect_list.Add(pcs_item.PanelPieceRoi);
                }
            }

            // Sorted left to right. The loop index i is a position in this sorted top-row list,
            // and these indices are later compared with PieceXID, so they match column numbers
            // when the top row holds one piece per column.
            pcs_rect_list.Sort(CompareRectangleX);

            Rectangle unit_rect = Rectangle.Empty;
            List<int> unit_id_list = new List<int>();


            // Greedy packing: pieces join the current unit until the unit, widened by
            // PanelSearchRange on each side, is wider than one frame.
            for (int i = 0; i < pcs_rect_list.Count; i++)
            {
                Rectangle pcs_rect = pcs_rect_list[i];
                // The union before this piece is added; its centre becomes the strip centre when
                // this piece overflows the frame.
                Rectangle preLastRect = unit_rect;
                if (unit_rect == Rectangle.Empty)
                {
                    unit_rect = pcs_rect;
                }
                else
                {
                    unit_rect = Rectangle.Union(unit_rect, pcs_rect);
                }

                unit_id_list.Add(i);

                Rectangle tmp_unit_rect = unit_rect;
                tmp_unit_rect.Inflate(proc_param.PanelSearchRange, 0);

                // Example with frame width 1000, search range 50 and pieces 400 wide at X 0, 450
                // and 900. After the second piece the unit is 0..850, or 950 when widened, and
                // still fits. The third makes 0..1300, or 1400 when widened, so a strip centred at
                // 425 takes the first two pieces and the third starts a new unit.
                if (tmp_unit_rect.Width > recipe.FrameSize.Width)
                {
                    if (unit_id_list.Count == 1)//한개짜리면 임의로 어쩔수없이 나눔.
                    {
                        // Worked split: width 1200 at X 0 gives strip centres 300 and 1200/4*3 =
                        // 900, and both strips list the same index.
                        x_pos_list.Add(unit_rect.X + unit_rect.Width / 4);
                        x_pos_list.Add(unit_rect.X + unit_rect.Width / 4 * 3);
                        x_id_list.Add(new int[] { i });
                        x_id_list.Add(new int[] { i });
                        unit_rect = Rectangle.Empty;
                        unit_id_list.Clear();
                    }

                    else
                    {
                        x_pos_list.Add(preLastRect.X + preLastRect.Width / 2);
                        // Every piece but the current one closes the unit; the current piece
                        // starts the next unit.
                        x_id_list.Add(unit_id_list.GetRange(0, unit_id_list.Count - 1).ToArray());
                        unit_rect = pcs_rect;
                        unit_id_list.Clear();
                        unit_id_list.Add(i);
                    }
                }
            }

            // Whatever unit remains becomes the last strip, centred on its union.
            if (unit_id_list.Count > 0)
            {
                x_pos_list.Add(unit_rect.X + unit_rect.Width / 2);
                x_id_list.Add(unit_id_list.GetRange(0, unit_id_list.Count).ToArray());
            }

            recipe.StripList.Clear();

            // Running strip piece number across all strips.
            int strip_pcs_cnt = 0;
            // For each PieceID, the union of regions already given to earlier strips; it is used
            // to trim overlap when a piece appears in more than one strip.
            Dictionary<int, Rectangle> pcs_id_roi_dic = new Dictionary<int, Rectangle>();

            for (int i = 0; i < x_pos_list.Count; i++)
            {
                // Strip rectangle in panel pixels, centred on its position, one frame wide and as
                // tall as all the frames together.
                Rectangle strip_panel_rect = new Rectangle(x_pos_list[i] - recipe.FrameSize.Width / 2, 0, recipe.FrameSize.Width, recipe.FrameSize.Height * recipe.FrameNumY);
                aoiStripData strip_item = new aoiStripData();
                strip_item.XID = i;
                // The strip's left edge plus the panel X offset, converted to millimetres.
                strip_item.PositionXMM = (x_pos_list[i] - recipe.FrameSize.Width / 2 + panel_offset.X) * recipe.ResolutionXMM;
                // Sized for PieceNumY pieces in each listed column.
                strip_item.StripPieceAry = new aoiStripPieceData[recipe.PieceNumY * x_id_list[i].Length];

                int temp_pcs_idx = 0;
                for (int j = 0; j < recipe.PieceAry.Length; j++)
                {
                    aoiPieceItem pcs_item = recipe.PieceAry[j];
                    // Takes every piece, from any row, whose column ID is listed for this strip.
                    if (Array.Exists(x_id_list[i], x => x == pcs_item.PieceXID))
                    {
                        aoiStripPieceData pcs_strip_item = new aoiStripPieceData();

                        pcs_strip_item.PieceID = pcs_item.PieceID;
                        pcs_strip_item.PieceXID = pcs_item.PieceXID;
                        pcs_strip_item.PieceYID = pcs_item.PieceYID;
                        pcs_strip_item.StripPieceID = strip_pcs_cnt;

                        // X relative to the strip's left edge; Y in panel pixels, shifted by the
                        // panel offset.
                        int new_x_pcs_pos = pcs_item.PanelPieceRoi.X - strip_panel_rect.X;
                        int new_y_pcs_pos = pcs_item.PanelPieceRoi.Y + panel_offset.Y;

                        pcs_strip_item.StripPiecePosition = new Point(new_x_pcs_pos, new_y_pcs_pos);

                        // The part of the piece inside the strip shrunk by PanelSearchRange on all
                        // sides, then moved into piece-local coordinates.
                        Rectangle pcs_full_roi = strip_panel_rect;
                        pcs_full_roi.Inflate(-proc_param.PanelSearchRange, -proc_param.PanelSearchRange);
                        Rectangle real_pcs_full_roi = pcs_item.PanelPieceRoi;

                        real_pcs_full_roi = Rectangle.Intersect(real_pcs_full_roi, pcs_full_roi);
                        real_pcs_full_roi.Offset(-pcs_item.PanelPieceRoi.X, -pcs_item.PanelPieceRoi.Y);
                        // The full ROI is stored before any overlap trimming; Rectangle is a
                        // struct, so the trimming below leaves this copy unchanged.
                        pcs_strip_item.PieceRegionFullRoi = real_pcs_full_roi;

                        if (pcs_id_roi_dic.ContainsKey(pcs_item.PieceID))
                        {
                            // When an earlier strip already covered part of this piece, this
                            // strip's region starts no further left than that coverage's right
                            // edge minus UnitSplitOverlap. Example: earlier right edge 600 and
                            // overlap 40 turn a region at X 300, width 900 into X 560, width 640.
                            int pre_pos = pcs_id_roi_dic[pcs_item.PieceID].Right - proc_param.UnitSplitOverlap;
                            if (real_pcs_full_roi.X < pre_pos)
                            {
                                int move_value = pre_pos - real_pcs_full_roi.X;
                                real_pcs_full_roi.X = pre_pos;
                                real_pcs_full_roi.Width = real_pcs_full_roi.Width - move_value;
                            }
                            pcs_id_roi_dic[pcs_item.PieceID] = Rectangle.Union(pcs_id_roi_dic[pcs_item.PieceID], real_pcs_full_roi);
                        }
                        else
                        {
                            pcs_id_roi_dic[pcs_item.PieceID] = real_pcs_full_roi;
                        }

                        pcs_strip_item.PieceRegionRoi = real_pcs_full_roi;

                        strip_item.StripPieceAry[temp_pcs_idx] = pcs_strip_item;
                        temp_pcs_idx += 1;
                        strip_pcs_cnt += 1;
                    }
                }
                recipe.StripList.Add(strip_item);
            }
            // One frame column per strip; PanelRoi covers the whole frame grid.
            recipe.FrameNumX = recipe.StripList.Count;
            recipe.PanelRoi = new Rectangle(0, 0, recipe.FrameNumX * recipe.FrameSize.Width, recipe.FrameNumY * recipe.FrameSize.Height);

            return true;

        }



        /// <summary>
        /// Measures a width at each point. Profiles run from start_dist to end_dist along both
        /// -nor_vec and +nor_vec, and on each side the first sample passing img_thd in the given
        /// direction sets the distance j + start_dist - 1. The two distances are summed. Example:
        /// start_dist 3 with edges at j = 2 and j = 1 gives 4 + 3 = 7. An edge type other than the
        /// two handled never matches. Returns one value per input point.
        /// </summary>
        private static double[] TestWidth(PointF[] test_touch_pts, PointF nor_vec, float start_dist, float end_dist, mjMILUtility.MilImageData mil_pcs_img8_data, int img_thd, aoiProcess.FindEdgeType edge_type)
        {
            double[] widthd = new double[test_touch_pts.Length];
            for (int i = 0; i < test_touch_pts.Length; i++)
            {
                PointF pt = test_touch_pts[i];
                PointF pt1 = GEO.ExtendVector(pt, nor_vec, -start_dist);
                PointF pt2 = GEO.ExtendVector(pt, nor_vec, -end_dist);
                PointF pt3 = GEO.ExtendVector(pt, nor_vec, start_dist);
                PointF pt4 = GEO.ExtendVector(pt, nor_vec, end_dist);
                float[] line_profile = null;
                float[] line_profile2 = null;
                line_profile = aoiProcess.GetImageProfile(mil_pcs_img8_data, pt1, pt2);
                line_profile2 = aoiProcess.GetImageProfile(mil_pcs_img8_data, pt3, pt4);
                // A side that finds no edge keeps minus infinity, so the width comes back below 0
                // and the caller rejects the sample.
                double pos1 = double.NegativeInfinity;
                double pos2 = double.NegativeInfinity;

                for (int j = 0; j < line_profile.Length; j++)
                {
                    bool isOk = false;
                    if (edge_type == aoiProcess.FindEdgeType.Black_to_White)
                    {
                        isOk = line_profile[j] > img_thd;
                    }
                    else if (edge_type == aoiProcess.FindEdgeType.White_to_Black)
                    {
                        isOk = line_profile[j] < img_thd;
                    }
                    if (isOk)
                    {
                        pos1 = j + start_dist - 1;
                        break;
                    }
                }

                for (int j = 0; j < line_profile2.Length; j++)
                {
                    bool isOk = false;
                    if (edge_type == aoiProcess.FindEdgeType.Black_to_White)
                    {
                        isOk = line_profile2[j] > img_thd;
                    }
                    else if (edge_type == aoiProcess.FindEdgeType.White_to_Black)
                    {
                        isOk = line_profile2[j] < img_thd;
                    }
                    if (isOk)
                    {
                        pos2 = j + start_dist - 1;
                        break;
                    }
                }

                widthd[i] = pos1 + pos2;
            }

            return widthd;
        }

        /// <summary>
        /// A candidate segment with its precomputed length, so sorting does not recompute
        /// distances.
        /// </summary>
        public class TempLineItem
        {
            public PointF PointStart;
            public PointF PointEnd;
            public double Length;
            public TempLineItem(PointF pt1, PointF pt2, double len)
            {
                PointStart = pt1;
                PointEnd = pt2;
                Length = len;
            }
            /// <summary>
            /// Orders by descending length, so the longer item sorts first. Equal lengths compare
            /// as 0, and List.Sort does not keep their original order.
            /// </summary>
            public static int CompareLength(TempLineItem item1, TempLineItem item2)
            {
                if (item1.Length > item2.Length)
                {
                    return -1;
                }
                else if (item1.Length < item2.Length)
                {
                    return 1;
                }
                return 0;
            }
        }

        /// <summary>
        /// Ascending by left edge. This RectangleF overload orders the column groups and the
        /// Rectangle overload orders piece ROIs; the list's element type picks the overload.
        /// </summary>
        private static int CompareRectangleX(RectangleF a, RectangleF b)
        {
            if (a.X < b.X)
            {
                return -1;
            }
            else if (a.X > b.X)
            {
                return 1;
            }
            return 0;
        }
        private static int CompareRectangleX(Rectangle a, Rectangle b)
        {
            if (a.X < b.X)
            {
                return -1;
            }
            else if (a.X > b.X)
            {
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// Ascending by top edge, with the same pair of overloads as the X comparers.
        /// </summary>
        private static int CompareRectangleY(RectangleF a, RectangleF b)
        {
            if (a.Y < b.Y)
            {
                return -1;
            }
            else if (a.Y > b.Y)
            {
                return 1;
            }
            return 0;
        }
        private static int CompareRectangleY(Rectangle a, Rectangle b)
        {
            if (a.Y < b.Y)
            {
                return -1;
            }
            else if (a.Y > b.Y)
            {
                return 1;
            }
            return 0;
        }
    }

}
