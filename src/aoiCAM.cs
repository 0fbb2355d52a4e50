/*
 * Loads a CAM job from a folder of INI map files and optional images into one aoiCAMData object.
 * PanelMap.txt and PcsMap.txt are required, and LoadCAM returns false with LastError set if either
 * fails to load. Each piece's rectangle and outline polygon are rotated about the piece centre and
 * then placed at the piece's panel position. When both load flags are set, per-sub-panel and
 * per-mask PNGs are copied into two large MIL 8-bit buffers, each sized to the union of its tiles.
 * Reset releases those buffers and the Bitmap and clears all loaded state.
 */
using Matrox.MatroxImagingLibrary;
using mjMILUtility;
using mjUtility.GEO;
using mjUtility.IniF;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace AOIKernel
{
    /// <summary>
    /// Placement of one piece on the panel in millimetres, filled by LoadCAM: the rotated bounding
    /// rectangle moved to the piece position, and the outline polygon moved with it.
    /// </summary>
    public class aoiCAMPieceItem
    {
        public int PieceID;
        public RectangleF PanelPieceRoiMM;
        public int PieceAngle;
        public PointF[] PanelPiecePolygonMM;
    }

    public class aoiPieceItem
    {
        public int PieceID;
        public int PieceXID;
        public int PieceYID;
        public Rectangle PanelPieceRoi;
        public int PieceAngle;
    }

    public class aoiCAMHoleItem
    {
        public int Index;
        public int PieceID;
        public PointF PositionMM;
        public float RadiusMM;
        public aoiCAMHoleType HoleType;
        /// <summary>
        /// Computed on each read from RadiusMM, so RadiusMM 0.5 gives about 0.785.
        /// </summary>
        public float Area { get { return ((float)Math.PI * RadiusMM * RadiusMM); } }
    }

    public class aoiCAMData
    {
        public string Name;
        public string Version;
        public float ResolutionMM;
        public List<aoiCAMHoleItem> HoleList = new List<aoiCAMHoleItem>();
        public float PieceWidthMM;
        public float PieceHeightMM;
        public PointF[] PiecePolygonMM = null;
        /// <summary>
        /// Indexed by piece ID, because LoadCAM stores piece i at slot i.
        /// </summary>
        public aoiCAMPieceItem[] PieceAry;

        public int SubPanelWidth;
        public int SubPanelHeight;
        public List<Rectangle> SubPanelRoiList = new List<Rectangle>();
        public int SubPcsMaskWidth;
        public int SubPcsMaskHeight;
        public List<Rectangle> SubPcsMaskRoiList = new List<Rectangle>();
        /// <summary>
        /// These MIL buffers are owned here and released by Reset; they stay M_NULL unless LoadCAM
        /// is called with both is_full and is_pnl_img.
        /// </summary>
        public MIL_ID MILPanelImage8 = MIL.M_NULL;
        public MIL_ID MILPieceMaskImage8 = MIL.M_NULL;

        public Bitmap PanelImage;

        private string m_last_error = "";

        public String LastError { get { return m_last_error; } }

        /// <summary>
        /// Returns every field to its empty state, with ResolutionMM going back to 0.005 rather
        /// than 0, and frees the Bitmap and both MIL buffers, setting each handle back to null or
        /// M_NULL.
        /// </summary>
        public void Reset()
        {
            Name = "";
            Version = "";
            ResolutionMM = 0.005F;
            HoleList.Clear();
            PieceWidthMM = 0;
            PieceHeightMM = 0;

            PiecePolygonMM = null;
            PieceAry = null;

            SubPanelWidth = 0;
            SubPanelHeight = 0;
            SubPanelRoiList.Clear();

            SubPcsMaskWidth = 0;
            SubPcsMaskHeight = 0;
            SubPcsMaskRoiList.Clear();

            if (PanelImage != null) { PanelImage.Dispose(); PanelImage = null; }

            if (MILPanelImage8 != MIL.M_NULL)
            {
                MIL.MbufFree(MILPanelImage8); MILPanelImage8 = MIL.M_NULL;
            }
            if (MILPieceMaskImage8 != MIL.M_NULL)
            {
                MIL.MbufFree(MILPieceMaskImage8); MILPieceMaskImage8 = MIL.M_NULL;
            }

            m_last_error = "";
        }

        /// <summary>
        /// Reads the folder's map files in a fixed order: panel info, mask info, piece info, then
        /// piece geometry, tile lists, optional MIL images and the preview image.
        /// </summary>
        public bool LoadCAM(String file_path, String file_name, bool is_full, bool is_pnl_img)
        {
            Name = file_name;
            string piece_file_path = string.Format("{0}\\PcsMap.txt", file_path);
            string panel_file_path = string.Format("{0}\\PanelMap.txt", file_path);
            string pcs_mask_file_path = string.Format("{0}\\PcsMaskMap.txt", file_path);
            string jpg_file_path = string.Format("{0}\\{1}.jpg", file_path, file_name);
            string png_file_path = string.Format("{0}\\{1}.png", file_path, file_name);

            HoleList.Clear();

            IniFile panel_ini_file = new IniFile();
            if (!panel_ini_file.Load(panel_file_path))
            {
                m_last_error = "PanelMap档案遗失";
                return false;
            }

            // Its Load result is not checked, unlike the other two maps.
            IniFile pcs_mask_ini_file = new IniFile();
            pcs_mask_ini_file.Load(pcs_mask_file_path);

            IniFile piece_ini_file = new IniFile();
            if (!piece_ini_file.Load(piece_file_path))
            {
                m_last_error = "PcsMap档案遗失";
                return false;
            }

            SectionData panel_sec = panel_ini_file["Info"];
            ResolutionMM = panel_sec["Resolution"].ValueSingle;
            Int32 sub_panel_num = panel_sec["SubPanelNum"].ValueInt32;
            SubPanelWidth = panel_sec["SubPanelWidth"].ValueInt32;
            SubPanelHeight = panel_sec["SubPanelHeight"].ValueInt32;

            SectionData pcs_mask_sec = pcs_mask_ini_file["Info"];
            Int32 sub_pcs_mask_num = pcs_mask_sec["SubPcsMaskNum"].ValueInt32;
            SubPcsMaskWidth = pcs_mask_sec["SubPcsMaskWidth"].ValueInt32;
            SubPcsMaskHeight = pcs_mask_sec["SubPcsMaskHeight"].ValueInt32;

            SectionData pcs_sec = piece_ini_file["Info"];
            Int32 piece_num = pcs_sec["PieceNum"].ValueInt32;
            PieceWidthMM = pcs_sec["PieceWidth"].ValueSingle;
            PieceHeightMM = pcs_sec["PieceHeight"].ValueSingle;
            int polygon_num = pcs_sec["PiecePolygonPointNum"].ValueInt32;

            // Sized from PieceNum, and each slot is filled from the PieceList and PieceAngle keys
            // named "0", "1" and so on.
            PieceAry = new aoiCAMPieceItem[piece_num];

            //Polygan
            SectionData polygon_point_sec = piece_ini_file["PiecePolygonPointList"];

            SectionData piece_sec = piece_ini_file["PieceList"];
            SectionData piece_agl_sec = piece_ini_file["PieceAngle"];

            RectangleF org_piece_roi = new RectangleF(0, 0, PieceWidthMM, PieceHeightMM);
            // One extra slot closes the outline: with 4 points, slot 4 repeats point 0.
            PiecePolygonMM = new PointF[polygon_num + 1];
            for (int i = 0; i < polygon_num; i++)
            {
                PiecePolygonMM[i] = polygon_point_sec[i.ToString()].ValuePointF;
            }
            if (polygon_num > 0)
                PiecePolygonMM[PiecePolygonMM.Length - 1] = PiecePolygonMM[0];

            for (int i = 0; i < piece_num; i++)
            {
                PointF piece_pos = piece_sec[i.ToString()].ValuePointF;
                int piece_angle = piece_agl_sec[i.ToString()].ValueInt32;

                aoiCAMPieceItem piece_item = new aoiCAMPieceItem();
                piece_item.PieceID = i;
                // The unrotated piece rectangle is turned about its own centre, and its location
                // is then replaced by piece_pos, so piece_pos marks the rotated rectangle's
                // top-left corner.
                var rotated_piece_roi = Geometric.RotateRect(org_piece_roi, new PointF(org_piece_roi.Width / 2, org_piece_roi.Height / 2), aoiProcess.GetRotateFlipType(piece_angle));
                RectangleF piece_roi = rotated_piece_roi;

                piece_roi.Location = piece_pos;
                piece_item.PanelPieceRoiMM = piece_roi;
                piece_item.PieceAngle = piece_angle;

                // polygon
                PointF polygon_offset = new PointF(piece_pos.X - rotated_piece_roi.X, piece_pos.Y - rotated_piece_roi.Y);
                // The polygon gets the same rotation about the same centre, then is shifted by
                // piece_pos minus the rotated rectangle's location. For example, a rotated
                // location of (-5,5) and a position of (100,20) give a shift of (105,15), so the
                // outline lines up with PanelPieceRoiMM.
                piece_item.PanelPiecePolygonMM = Geometric.RotatePointArrayWithClone(PiecePolygonMM, new PointF(org_piece_roi.Width / 2, org_piece_roi.Height / 2), aoiProcess.GetRotateFlipType(piece_angle));
                Geometric.OffsetPointArray(piece_item.PanelPiecePolygonMM, polygon_offset);

                PieceAry[i] = piece_item;
            }

            SectionData subPanel_sec = panel_ini_file["SubPanelList"];
            SubPanelRoiList.Clear();
            List<string> subPanel_id_list = new List<string>();
            // Starts at the nominal sub-panel size and grows to cover every listed tile; a 100x50
            // start united with a tile at (80,40,60,30) gives (0,0,140,70), which becomes the size
            // of the panel buffer.
            Rectangle pnl_roi = new Rectangle(0, 0, SubPanelWidth, SubPanelHeight);
            // ROIs and key names are added in the same order, so index i pairs a tile with the
            // name of its PNG.
            foreach (KeyData keyData in subPanel_sec.Keys)
            {
                Rectangle roi = keyData.ValueRectangle;
                SubPanelRoiList.Add(roi);
                subPanel_id_list.Add(keyData.Name);
                pnl_roi = Rectangle.Union(pnl_roi, roi);
            }

            SectionData pcs_mask_sec2 = pcs_mask_ini_file["SubPcsMaskList"];
            SubPcsMaskRoiList.Clear();
            List<string> pcs_mask_id_list = new List<string>();
            Rectangle pcs_mask_roi = new Rectangle(0, 0, SubPcsMaskWidth, SubPcsMaskHeight);
            foreach (KeyData keyData in pcs_mask_sec2.Keys)
            {
                Rectangle roi = keyData.ValueRectangle;
                pcs_mask_id_list.Add(keyData.Name);
                SubPcsMaskRoiList.Add(roi);
                pcs_mask_roi = Rectangle.Union(pcs_mask_roi, roi);
            }

            // The MIL images are built only when both flags are true.
            if (is_full && is_pnl_img)
            {
                MILPanelImage8 = MilBuffer.AllocImage8(pnl_roi.Size);
                for (int i = 0; i < SubPanelRoiList.Count; i++)
                {
                    string subpanel_id = subPanel_id_list[i];
                    Rectangle panel_roi = SubPanelRoiList[i];
                    // A child view of the panel buffer at the tile's ROI; copying into it writes
                    // the tile in place.
                    MIL_ID sub_panel_img = MilBuffer.AttachROI(MILPanelImage8, panel_roi);
                    string png_path = string.Format("{0}\\{1}.png", file_path, subpanel_id);
                    MIL_ID sub_panel_img8 = MilBuffer.AllocImage8(panel_roi.Size);
                    if (File.Exists(png_path))
                    {
                        // If the PNG is absent, the freshly allocated buffer is copied as it is.
                        MIL.MbufLoad(png_path, sub_panel_img8);
                    }
                    MIL.MbufCopy(sub_panel_img8, sub_panel_img);
                    MIL.MbufFree(sub_panel_img);
                    MIL.MbufFree(sub_panel_img8);
                }

                // Skipped when the union has no area, which happens when the mask size is 0 and no
                // tiles are listed.
                if (pcs_mask_roi.Width > 0 && pcs_mask_roi.Height > 0)
                {
                    MILPieceMaskImage8 = MilBuffer.AllocImage8(pcs_mask_roi.Size);
                    for (int i = 0; i < SubPcsMaskRoiList.Count; i++)
                    {
                        string subpcs_mask_id = pcs_mask_id_list[i];
                        Rectangle mask_roi = SubPcsMaskRoiList[i];
                        MIL_ID sub_mask_img = MilBuffer.AttachROI(MILPieceMaskImage8, mask_roi);
                        string png_path = string.Format("{0}\\PcsMask-{1}.png", file_path, subpcs_mask_id);
                        MIL_ID sub_mask_img8 = MilBuffer.AllocImage8(mask_roi.Size);
                        if (File.Exists(png_path))
                        {
                            MIL.MbufLoad(png_path, sub_mask_img8);
                        }
                        MIL.MbufCopy(sub_mask_img8, sub_mask_img);
                        MIL.MbufFree(sub_mask_img);
                        MIL.MbufFree(sub_mask_img8);
                    }
                }
            }

            // A JPG named after the job takes precedence over a PNG; if neither exists, PanelImage
            // is left as it was.
            if (File.Exists(jpg_file_path))
            {
                PanelImage = aoiProcess.LoadImage(jpg_file_path);
            }
            else if (File.Exists(png_file_path))
            {
                PanelImage = aoiProcess.LoadImage(png_file_path);
            }

            return true;
        }
    }
}
