/*
 * Models an inspection recipe: panel size, frame scan layout, lighting, piece layout,
 * template-match data and several lists of circuit features, stored as a directory of INI files
 * plus images. Load reads Info.ini, the CAM data and the strip file, and with is_full also the
 * Match folder, the six feature files and the MIL template image. Each step is ANDed into one
 * result and adds a message to LastError, so one failure does not stop the later reads. Save
 * writes the same files back through matching private save/load pairs. In each file, sections are
 * named by a letter and an index, with the count in [Info]. Reset restores the defaults and
 * releases the MIL template buffer and the piece bitmap.
 */
using System;
using System.Collections.Generic;
using mjUtility.IniF;
using mjUtility.FS;
using System.Drawing;
using Matrox.MatroxImagingLibrary;
using mjMILUtility;
using System.IO;
using System.Drawing.Imaging;

namespace AOIKernel
{
    public class aoiRecipe
    {
        /// <summary>
        /// Default version string; Load replaces it with the value from Info.ini and Save writes it
        /// back.
        /// </summary>
        public string Version = "1.0.0.0";
        public string Name;
        public string CAMName;
        public float PanelWidthMM;   //PanelSizeXMM
        public float PanelHeightMM;  //PanelSizeYMM
        public float PanelThicknessMM;  //板厚度
        public string MachineName;
        public string Creater;
        public DateTime CreateTime;

        public float ResolutionXMM;
        public float ResolutionYMM;
        public Size FrameSize;
        public bool FrameReverseY;    //跳格时是否Y轴反向
        public int FrameBorderSize;  //屏蔽边，避免影響平台伸縮偏差的誤判
        public int FrameNumX;
        public int FrameNumY;
        public Point PanelOffset; //左下角偏移坐标（物理意义）
        /// <summary>
        /// Filled by LoadStripInfo, one entry per S&lt;i&gt; section, and read by StripPositionXMM.
        /// </summary>
        public List<aoiStripData> StripList = new List<aoiStripData>();

        /// <summary>
        /// Set only in Load, from the frame grid: FrameNumX * FrameSize.Width by FrameNumY *
        /// FrameSize.Height. For example, 2 by 3 frames of 16384x1000 give 32768x3000. Save does
        /// not write it.
        /// </summary>
        public Rectangle PanelRoi;

        public int LightingBack;    //环光
        public int LightingFront1;  //OBL1
        public int LightingFront2;  //OBL2

        /// <summary>
        /// Loaded by Load through LoadCAM, using CAMName and the recipe directory.
        /// </summary>
        public aoiCAMData CAMData = new aoiCAMData();

        //Piece信息：
        public Rectangle PanelBasePieceRoi;     //基准PCS在全版的坐标
        public int PieceWidth;                  //CAD的单pcs宽
        public int PieceHeight;                 //CAD的单pcs高
        public int PieceNumX;                   //料号上的PCS排数X
        public int PieceNumY;                   //料号上的PCS排数Y
        public Point[] PiecePolygon;            //和CAD换算的Polygon多边形（作为模板必须的数据）
        /// <summary>
        /// Starts as an empty array rather than null, so IsLegal and Save can read Length without a
        /// null check.
        /// </summary>
        public aoiPieceItem[] PieceAry = new aoiPieceItem[0];        //料号上的全部PCS信息,包括PCS ID坐标，在全版的偏置Rect，模板匹配信息等
        public List<aoiPieceMatchItem> PieceMatchItems = new List<aoiPieceMatchItem>();    //模板匹配的信息
        public List<aoiCircuitItem> PieceCircuitItems = new List<aoiCircuitItem>();      //电路到pcs内esp的相对坐标
        public List<aoiCircuitItem> PieceBaseItems = new List<aoiCircuitItem>();         //基准的信息
        public List<aoiEdgeItem> PieceEdgeItems = new List<aoiEdgeItem>();               //电路外边缘相对坐标
        public List<aoiLineCheckItem> PieceLineWidthItems = new List<aoiLineCheckItem>(); //线宽跳线检查框,标准线宽信息
        public List<aoiLineCheckItem> PieceLineDistItems = new List<aoiLineCheckItem>();  //线距跳线检查框，标准线距信息
        public List<aoiCircuitItem> PieceIgnoreItems = new List<aoiCircuitItem>();       //忽略区域信息
        /// <summary>
        /// Grey-level template buffer owned by the recipe. Reset frees it with MbufFree. Load
        /// allocates it only for a full load when ImagePiece.png exists.
        /// </summary>
        public MIL_ID MILPieceImage8 = MIL.M_NULL;   //模板
        /// <summary>
        /// Saved as ImagePiece.png when not null and disposed by Reset.
        /// </summary>
        public Bitmap PieceImage;

        public aoiInspectParam InspectParam = new aoiInspectParam();

        public Size PieceSize => new Size(PieceWidth, PieceHeight);

        /// <summary>
        /// Builds a new array on every read, one PositionXMM per strip in StripList order; it is
        /// empty when there are no strips.
        /// </summary>
        public double[] StripPositionXMM
        {
            get
            {
                double[] ret = new double[StripList.Count];
                for(int i=0;i<StripList.Count;i++)
                {
                    ret[i] = StripList[i].PositionXMM;
                }

                return ret;
            }
        }

        /// <summary>
        /// True only when a piece polygon has been set and at least one piece exists.
        /// </summary>
        public bool IsLegal
        {
            get
            {
                if (PiecePolygon == null) return false;
                if (PieceAry.Length == 0) return false;

                return true;
            }
        }

        /// <summary>
        /// Alignment needs at least four match items; with three or fewer this is false.
        /// </summary>
        public bool IsAlignData
        {
            get
            {
                return PieceMatchItems.Count >= 4;
            }
        }

        /// <summary>
        /// Holds comma-joined error messages from Load. It is cleared at the start of Load and by
        /// Reset.
        /// </summary>
        private string m_last_error = "";
        public string LastError { get { return m_last_error; } }

        public aoiRecipe()
            : base()
        {
        }

        /// <summary>
        /// 初始化数据
        /// </summary>
        public void Reset()
        {
            // Reset leaves PanelRoi, CAMName, MachineName, Version and InspectParam as they are.
            Name = "Unknown";
            PanelWidthMM = 205.0f;
            PanelHeightMM = 205.0f;
            PanelThicknessMM = 1.0f;
            Creater = "Unknown";
            CreateTime = DateTime.Now;

            ResolutionXMM = 0.005f;
            ResolutionYMM = 0.005f;
            FrameSize = new Size(16384, 1000);
            FrameReverseY = false;
            FrameBorderSize = 500;
            PanelOffset = new Point(0, 0);
            FrameNumX = 1;
            FrameNumY = 1;

            StripList.Clear();
          
            LightingBack = 100;
            LightingFront1 = 100;
            LightingFront2 = 100;

            CAMData.Reset();

            //PCS信息
            PanelBasePieceRoi = Rectangle.Empty;
            PieceWidth = 0;         
            PieceHeight = 0;
            PieceNumX = 0;
            PieceNumY = 0;
            PiecePolygon = null;
            PieceAry = new aoiPieceItem[0];

            //模板匹配信息
            for(int i=0;i<PieceMatchItems.Count;i++)
            {
                PieceMatchItems[i].Reset();
            }

            PieceMatchItems.Clear();

            //电路信息
            PieceCircuitItems.Clear();
            PieceBaseItems.Clear();
            PieceEdgeItems.Clear();
            PieceLineWidthItems.Clear();
            PieceLineDistItems.Clear();
            PieceIgnoreItems.Clear();

            // The buffer is freed only when allocated, and then set back to M_NULL so a repeated
            // Reset does not free it twice.
            if (MILPieceImage8 != MIL.M_NULL)
            {
                MIL.MbufFree(MILPieceImage8);
                MILPieceImage8 = MIL.M_NULL;
            }

            // The bitmap is disposed and the field set to null, so a repeated Reset skips it and
            // Save writes no PNG.
            if(PieceImage!=null)
            {
                PieceImage.Dispose();
                PieceImage = null;
            }

            m_last_error = "";
        }

        //载入料号，
        public bool Load(string path, bool is_full)
        {
            // ret collects every step with &=, so the method returns true only if Info.ini, CAM
            // data, strips, inspection parameters and, for a full load, all match and feature
            // files load.
            bool ret = true;
            m_last_error = "";

            // Name and CAMName first take the directory name, and Info.ini overwrites both when it
            // loads. If Info.ini fails, CAMData.LoadCAM still gets the directory name.
            Name = (new DirectoryInfo(path)).Name;
            CAMName = Name;

            string file1 = string.Format(@"{0}\Info.ini", path);
            IniFile ini = new IniFile();

            if (ini.Load(file1))
            {

                SectionData sec_info = ini["Info"];
                Version = sec_info["Version"].ValueString;
                Name = sec_info["Name"].ValueString;
                CAMName = sec_info["CAMName"].ValueString;

                PanelWidthMM = sec_info["PanelWidthMM"].ValueSingle;
                PanelHeightMM = sec_info["PanelHeightMM"].ValueSingle;
                PanelThicknessMM = sec_info["PanelThicknessMM"].ValueSingle;
                Creater = sec_info["Creater"].ValueString;
                CreateTime = sec_info["CreateTime"].ValueDateTime;

                ResolutionXMM = sec_info["ResolutionXMM"].ValueSingle;
                ResolutionYMM = sec_info["ResolutionYMM"].ValueSingle;
                FrameSize = sec_info["FrameSize"].ValueSize;
                FrameReverseY = sec_info["FrameReverseY"].ValueBoolean;
                FrameBorderSize = sec_info["FrameBorderSize"].ValueInt32;
                FrameNumX = sec_info["FrameNumX"].ValueInt32;
                FrameNumY = sec_info["FrameNumY"].ValueInt32;
                PanelOffset = sec_info["PanelOffset"].ValuePoint;
                // Derived here rather than read from the file, so it always follows the frame grid
                // just loaded.
                PanelRoi = new Rectangle(0, 0, FrameNumX * FrameSize.Width, FrameNumY * FrameSize.Height);

                LightingBack = sec_info["LightingBack"].ValueInt32;
                LightingFront1 = sec_info["LightingFront1"].ValueInt32;
                LightingFront2 = sec_info["LightingFront2"].ValueInt32;

                //PCS信息
                PanelBasePieceRoi = sec_info["PanelBasePieceRoi"].ValueRectangle;
                PieceWidth = sec_info["PieceWidth"].ValueInt32;
                PieceHeight = sec_info["PieceHeight"].ValueInt32;
                PieceNumX = sec_info["PieceNumX"].ValueInt32;
                PieceNumY = sec_info["PieceNumY"].ValueInt32;

                // The pieces sit in sections Piece000, Piece001 and so on, with the index padded
                // to three digits. Index 7 reads "Piece007", and 1000 gives "Piece1000".
                int num_pcs = sec_info["PieceNumber"].ValueInt32;
                PieceAry = new aoiPieceItem[num_pcs];
                for (int i = 0; i < num_pcs; i++)
                {
                    SectionData sec_pcs = ini["Piece" + i.ToString("000")];
                    aoiPieceItem pcs = new aoiPieceItem();
                    pcs.PieceID = sec_pcs["PieceID"].ValueInt32;
                    pcs.PieceXID = sec_pcs["PieceXID"].ValueInt32;
                    pcs.PieceYID = sec_pcs["PieceYID"].ValueInt32;

                    pcs.PanelPieceRoi = sec_pcs["PanelPieceRoi"].ValueRectangle;
                    pcs.PieceAngle = sec_pcs["PieceAngle"].ValueInt32;
                    PieceAry[i] = pcs;
                }
            }
            else
            {
                ret = false;
                m_last_error += "料号基本资讯读取异常,";
            }

            // The CAM data is reset and loaded even when Info.ini failed, so a partial recipe
            // still gets its CAM data.
            CAMData.Reset();
            ret &= CAMData.LoadCAM(path, CAMName, is_full, false);
            // Because ret is cumulative, this branch runs whenever any earlier step failed, not
            // only the CAM load.
            if (!ret)
            {
                m_last_error += CAMData.LastError + ",";
            }

            string file2 = string.Format(@"{0}\{1}", path, "aoiStrip.ini");      
            ret &= LoadStripInfo(StripList, file2);
            // The same cumulative test applies here: any earlier failure also adds the strip
            // message.
            if (!ret)
            {
                m_last_error += "行程资讯读取异常,";
            }

            // Match items and feature lists are read only on a full load. Otherwise they keep
            // their current contents.
            if (is_full)
            {
                string path4 = string.Format(@"{0}\{1}", path, "Match");
                ret &= LoadMatchItems(PieceMatchItems, path4);

                string file5 = string.Format(@"{0}\{1}", path, "aoiCircuit.ini");
                string file6 = string.Format(@"{0}\{1}", path, "aoiBase.ini");
                string file7 = string.Format(@"{0}\{1}", path, "aoiEdge.ini");
                string file8 = string.Format(@"{0}\{1}", path, "aoiLineWidth.ini");
                string file9 = string.Format(@"{0}\{1}", path, "aoiLineDist.ini");
                string file0 = string.Format(@"{0}\{1}", path, "aoiIgnore.ini");
                ret &= LoadCircuitItems(PieceCircuitItems, file5);
                ret &= LoadCircuitItems(PieceBaseItems, file6);
                ret &= LoadEdgeItems(PieceEdgeItems, file7);
                ret &= LoadLineCheckItems(PieceLineWidthItems, file8);
                ret &= LoadLineCheckItems(PieceLineDistItems, file9);
                ret &= LoadCircuitItems(PieceIgnoreItems, file0);
                // One message covers all seven loads above, plus any earlier failure carried in
                // ret.
                if(!ret)
                {
                    m_last_error += "料号资料读取异常,";
                }
            }

            string file11 = string.Format(@"{0}\ImagePiece.png", path);
            // The MIL buffer is sized from the PNG file's dimensions before MbufLoad fills it, and
            // is created only on a full load.
            if(is_full && File.Exists(file11))
            {
                MILPieceImage8 = MilBuffer.AllocImage8(MilBuffer.GetImageFileSize(file11));
                Matrox.MatroxImagingLibrary.MIL.MbufLoad(file11, MILPieceImage8);
            }

            // The bitmap load runs whatever the value of is_full.
            PieceImage = aoiProcess.LoadImage(file11);

            // A failure here makes the result false but adds no message to LastError.
            ret &= InspectParam.Load(string.Format(@"{0}\{1}", path, "aoiInspectParam.ini"));

            // Removes the trailing commas left by the message appends. For example, "A,B," becomes
            // "A,B".
            m_last_error = m_last_error.TrimEnd(new char[] { ',' });
            return ret;
        }

        //保存料号资讯
        public bool Save(string path,bool is_temp)
        {
            // A temporary save writes Temp.ini holding the current time in [Info] Time. A normal
            // save calls FileSystem.DeleteFile on it instead.
            string tempfile = string.Format(@"{0}\{1}", path,"Temp.ini");

            if(is_temp)
            {
                IniFile iniTemp = new IniFile();
                iniTemp["Info"]["Time"].ValueDateTime = DateTime.Now;
                iniTemp.Save(tempfile);
            }
            else
            {
                FileSystem.DeleteFile(tempfile);
            }

            // Info.ini is built from scratch, so its keys mirror the ones Load reads, except
            // PanelRoi, which Load derives.
            string file1 = string.Format(@"{0}\Info.ini", path);
            IniFile ini = new IniFile();

            SectionData sec_info = ini["Info"];
            sec_info["Version"].ValueString = Version;
            sec_info["Name"].ValueString = Name;
            sec_info["CAMName"].ValueString = CAMName;

            sec_info["PanelWidthMM"].ValueSingle = PanelWidthMM;
            sec_info["PanelHeightMM"].ValueSingle = PanelHeightMM;
            sec_info["PanelThicknessMM"].ValueSingle = PanelThicknessMM;
            sec_info["Creater"].ValueString = Creater;
            sec_info["CreateTime"].ValueDateTime = CreateTime;

            sec_info["ResolutionXMM"].ValueSingle = ResolutionXMM;
            sec_info["ResolutionYMM"].ValueSingle = ResolutionYMM;
            sec_info["FrameSize"].ValueSize = FrameSize;
            sec_info["FrameReverseY"].ValueBoolean = FrameReverseY;
            sec_info["FrameBorderSize"].ValueInt32 = FrameBorderSize;
            sec_info["FrameNumX"].ValueInt32 = FrameNumX;
            sec_info["FrameNumY"].ValueInt32 = FrameNumY;
            sec_info["PanelOffset"].ValuePoint = PanelOffset;

            sec_info["LightingBack"].ValueInt32 = LightingBack;
            sec_info["LightingFront1"].ValueInt32 = LightingFront1;
            sec_info["LightingFront2"].ValueInt32 = LightingFront2;

            //PCS信息
            sec_info["PanelBasePieceRoi"].ValueRectangle = PanelBasePieceRoi;
            sec_info["PieceWidth"].ValueInt32 = PieceWidth;
            sec_info["PieceHeight"].ValueInt32 = PieceHeight;
            sec_info["PieceNumX"].ValueInt32 = PieceNumX;
            sec_info["PieceNumY"].ValueInt32 = PieceNumY;
            // PieceNumber is written from the array length, and Load uses it to size PieceAry and
            // count the Piece### sections.
            sec_info["PieceNumber"].ValueInt32 = PieceAry.Length;
            for (int i = 0; i < PieceAry.Length; i++)
            {
                SectionData sec_pcs = ini["Piece" + i.ToString("000")];
                aoiPieceItem pcs = PieceAry[i];
                sec_pcs["PieceID"].ValueInt32 = pcs.PieceID;
                sec_pcs["PieceXID"].ValueInt32 = pcs.PieceXID;
                sec_pcs["PieceYID"].ValueInt32 = pcs.PieceYID;
                sec_pcs["PanelPieceRoi"].ValueRectangle = pcs.PanelPieceRoi;
                sec_pcs["PieceAngle"].ValueInt32 = pcs.PieceAngle;
            }

            // Only a failure to write Info.ini returns early. Later failures go into is_ok, so
            // every remaining file is still attempted.
            if (!ini.Save(file1))
            {
                return false;
            }

            //行程
            string file2 = string.Format(@"{0}\{1}", path, "aoiStrip.ini");        
            bool is_ok = SaveStripInfo(StripList, file2);

            //模板
            string path4 = string.Format(@"{0}\{1}", path,"Match");
            // SaveMatchItems empties and recreates the Match folder, writing info.ini and one TIFF
            // per match item.
            is_ok &= SaveMatchItems(PieceMatchItems, path4);

            //图形资料
            string file5 = string.Format(@"{0}\{1}", path, "aoiCircuit.ini");
            string file6 = string.Format(@"{0}\{1}", path, "aoiBase.ini");
            string file7 = string.Format(@"{0}\{1}", path, "aoiEdge.ini");
            string file8 = string.Format(@"{0}\{1}", path, "aoiLineWidth.ini");
            string file9 = string.Format(@"{0}\{1}", path, "aoiLineDist.ini");
            string file0 = string.Format(@"{0}\{1}", path, "aoiIgnore.ini");
            is_ok &= SaveCircuitItems(PieceCircuitItems, file5);
            is_ok &= SaveCircuitItems(PieceBaseItems, file6);
            is_ok &= SaveEdgeItems(PieceEdgeItems, file7);
            is_ok &= SaveLineCheckItems(PieceLineWidthItems, file8);
            is_ok &= SaveLineCheckItems(PieceLineDistItems, file9);
            is_ok &= SaveCircuitItems(PieceIgnoreItems, file0);

            // File.Create replaces any existing ImagePiece.png. This write is not part of is_ok,
            // so a stream error surfaces as an exception rather than false. The MIL template
            // buffer is not written here.
            if (PieceImage != null)
            {
                string file3 = string.Format(@"{0}\ImagePiece.png", path);
                using (FileStream fs = File.Create(file3))
                {
                    PieceImage.Save(fs, ImageFormat.Png);
                }
            }

            is_ok &= InspectParam.Save(string.Format(@"{0}\{1}", path, "aoiInspectParam.ini"));

            return is_ok;
        }

        /// <summary>
        /// Writes only the inspection parameters, to the same file name that Save and Load use.
        /// </summary>
        public bool SaveInspectParam(string path)
        {
            return InspectParam.Save(string.Format(@"{0}\{1}", path, "aoiInspectParam.ini"));
        }

        /// <summary>
        /// Returns the PieceRoi of each match item in list order, with no other match data.
        /// </summary>
        public List<Rectangle> GetPieceMatchRois()
        {
            List<Rectangle> rois = new List<Rectangle>();

            foreach(var match in PieceMatchItems)
            {
                rois.Add(match.PieceRoi);
            }

            return rois;
        }

        /// <summary>
        /// Replaces the match list with one new item per rectangle, in the given order. Passing
        /// fewer than four rectangles makes IsAlignData false.
        /// </summary>
        public void SetPieceMatchRois(List<Rectangle> rois)
        {
            PieceMatchItems.Clear();
            for(int i=0;i<rois.Count;i++)
            {
                PieceMatchItems.Add(new aoiPieceMatchItem(rois[i]));
            }
        }

        /// <summary>
        /// Writes [Info] Count and then sections S0, S1, and so on. Each section holds XID,
        /// PositionXMM, PieceNum and per-piece keys prefixed "PCS&lt;k&gt;_"; for example, piece
        /// 2's region is "PCS2_PieceRegionRoi".
        /// </summary>
        private bool SaveStripInfo(List<aoiStripData> strip_list, string file)
        {
            IniFile ini = new IniFile();
            ini["Info"]["Count"].ValueInt32 = strip_list.Count;

            for (int i=0;i< strip_list.Count;i++)
            {
                aoiStripData strip = strip_list[i];

                SectionData sec = ini["S" + i.ToString()];
                sec["XID"].ValueInt32 = strip.XID;
                sec["PositionXMM"].ValueSingle = strip.PositionXMM;
                sec["PieceNum"].ValueInt32 = strip.StripPieceAry.Length;
                for(int k=0;k<strip.StripPieceAry.Length;k++)
                {
                    aoiStripPieceData pcs = strip.StripPieceAry[k];
                    sec["PCS" + k.ToString() + "_PieceID"].ValueInt32 = pcs.PieceID;
                    sec["PCS" + k.ToString() + "_PieceXID"].ValueInt32 = pcs.PieceXID;
                    sec["PCS" + k.ToString() + "_PieceYID"].ValueInt32 = pcs.PieceYID;
                    sec["PCS" + k.ToString() + "_StripPieceID"].ValueInt32 = pcs.StripPieceID;
                    sec["PCS" + k.ToString() + "_StripPiecePosition"].ValuePoint = pcs.StripPiecePosition;
                    sec["PCS" + k.ToString() + "_PieceRegionRoi"].ValueRectangle = pcs.PieceRegionRoi;
                    sec["PCS" + k.ToString() + "_PieceRegionFullRoi"].ValueRectangle = pcs.PieceRegionFullRoi;
                }          
            }

            return ini.Save(file);
        }

        /// <summary>
        /// Clears the list before loading, so a file that fails to load leaves it empty and returns
        /// false.
        /// </summary>
        private bool LoadStripInfo(List<aoiStripData> strip_list, string file)
        {
            strip_list.Clear();
            IniFile ini = new IniFile();
            if (!ini.Load(file)) return false;
            int strip_num = ini["Info"]["Count"].ValueInt32;

            for(int i=0;i<strip_num;i++)
            {
                aoiStripData strip = new aoiStripData();

                SectionData sec = ini["S"+i.ToString()];
                strip.XID = sec["XID"].ValueInt32;
                strip.PositionXMM = sec["PositionXMM"].ValueSingle;

                int num = sec["PieceNum"].ValueInt32;
                // The piece array is sized from PieceNum, so it must match the number of PCS<k>_
                // key groups written by SaveStripInfo.
                strip.StripPieceAry = new aoiStripPieceData[num];
                for(int k=0;k<num;k++)
                {
                    aoiStripPieceData pcs = new aoiStripPieceData();
                    pcs.PieceID = sec["PCS" + k.ToString() + "_PieceID"].ValueInt32;
                    pcs.PieceXID = sec["PCS" + k.ToString() + "_PieceXID"].ValueInt32;
                    pcs.PieceYID = sec["PCS" + k.ToString() + "_PieceYID"].ValueInt32;
                    pcs.StripPieceID = sec["PCS" + k.ToString() + "_StripPieceID"].ValueInt32;

                    pcs.StripPiecePosition = sec["PCS" + k.ToString() + "_StripPiecePosition"].ValuePoint;
                    pcs.PieceRegionRoi = sec["PCS" + k.ToString() + "_PieceRegionRoi"].ValueRectangle;
                    pcs.PieceRegionFullRoi = sec["PCS" + k.ToString() + "_PieceRegionFullRoi"].ValueRectangle;
                    // A full ROI with zero width or height falls back to PieceRegionRoi. For
                    // example, 0x0 with a region of 100x80 becomes 100x80.
                    if(pcs.PieceRegionFullRoi.Width==0||pcs.PieceRegionFullRoi.Height==0)
                    {
                        pcs.PieceRegionFullRoi = pcs.PieceRegionRoi;
                    }
                    strip.StripPieceAry[k] = pcs;
                }

                strip_list.Add(strip);
            }

            return true;
        }


        /// <summary>
        /// Lays out the Match folder as info.ini plus MatchImage8_&lt;i&gt;.tiff per item. Each
        /// item stores Index, PieceRoi and ShapeCount, then for shape k a Shape{k}_Count and one
        /// point array per contour under Shape{k}_{m}.
        /// </summary>
        private bool SaveMatchItems(List<aoiPieceMatchItem> match_items, string path)
        {
            FileSystem.CreateEmptyDirectory(path);
          
            string file = string.Format(@"{0}//info.ini",path);
            IniFile ini = new IniFile();

            ini["Info"]["Count"].ValueInt32 = match_items.Count;
            for(int i=0;i< match_items.Count;i++)
            {              
                aoiPieceMatchItem item = match_items[i];
                SectionData sec = ini["M" + i.ToString()];
                sec["Index"].ValueInt32 = item.Index;
                sec["PieceRoi"].ValueRectangle = item.PieceRoi;
                sec["ShapeCount"].ValueInt32 = item.ContoursList.Count;

                for(int k= 0;k< item.ContoursList.Count;k++)
                {
                    sec[string.Format("Shape{0}_Count", k)].ValueInt32 = item.ContoursList[k].Length;
                    for(int m=0;m<item.ContoursList[k].Length;m++)
                    {
                        sec[string.Format("Shape{0}_{1}", k, m)].ValuePointFArray = item.ContoursList[k][m];
                    }
                }

                //save mil
                string file_mmimg = string.Format(@"{0}\MatchImage8_{1}.tiff", path, i);
                // The image is saved per item in the same index order that LoadMatchItems uses to
                // find MatchImage8_<i>.tiff. The result of this call is not part of the returned
                // value.
                aoiProcess.SaveMILImage8(item.MilMatchImage8, file_mmimg);
            }

            
            return ini.Save(file);
        }

        /// <summary>
        /// Resets and clears the current items before reading. If info.ini fails to load, the list
        /// stays empty and the method returns false.
        /// </summary>
        private bool LoadMatchItems(List<aoiPieceMatchItem> match_items, string path)
        {
            for(int i=0;i<match_items.Count;i++)
            {
                match_items[i].Reset();
            }
            match_items.Clear();

            string file = string.Format(@"{0}//info.ini", path);
            IniFile ini = new IniFile();
            if (!ini.Load(file)) return false;

            int num = ini["Info"]["Count"].ValueInt32;
            for (int i = 0; i < num; i++)
            {
                aoiPieceMatchItem item = new aoiPieceMatchItem();
                SectionData sec = ini["M" + i.ToString()];
                item.Index = sec["Index"].ValueInt32;
                item.PieceRoi = sec["PieceRoi"].ValueRectangle;

                int count = sec["ShapeCount"].ValueInt32;
                for (int k = 0; k < count; k++)
                {
                    int num_c = sec[string.Format("Shape{0}_Count", k)].ValueInt32;
                    // Shape k becomes an array of num_c contours, each a PointF array, added to
                    // ContoursList in file order.
                    PointF[][] cc = new PointF[num_c][];
                    for (int m = 0; m < num_c; m++)
                    {
                        cc[m] = sec[string.Format("Shape{0}_{1}", k, m)].ValuePointFArray;
                    }
                    item.ContoursList.Add(cc);
                }

                //Load mil
                MIL_ID mimg = MIL.M_NULL;
                string file_mmimg = string.Format(@"{0}\MatchImage8_{1}.tiff", path, i);
                if(File.Exists(file_mmimg))
                {
                    aoiProcess.LoadMILImage8(ref mimg, file_mmimg);
                }
                item.MilMatchImage8 = mimg;

                match_items.Add(item);
            }
            
            return true;
        }



        /// <summary>
        /// Writes [Info] Count and sections I0, I1, and so on, with the type stored as an int and
        /// each contour under C&lt;k&gt;. Index is not written.
        /// </summary>
        private bool SaveCircuitItems(List<aoiCircuitItem> items, string file)
        {
            IniFile ini = new IniFile();
            ini["Info"]["Count"].ValueInt32 = items.Count;

            for(int i=0;i<items.Count;i++)
            {
                aoiCircuitItem item = items[i];

                SectionData sec = ini["I" + i.ToString()];
                sec["CircuitType"].ValueInt32 = (int)item.CircuitType;
                sec["Centroid"].ValuePointF = item.Centroid;
                sec["Area"].ValueDouble = item.Area;
                sec["BoundingBox"].ValueRectangle = item.BoundingBox;
                sec["ContoursNum"].ValueInt32 = item.Contours.Length;
                for(int k=0;k<item.Contours.Length;k++)
                {
                    sec["C" + k.ToString()].ValuePointFArray = item.Contours[k];
                }
            }
            
            return ini.Save(file);
        }

        /// <summary>
        /// Clears the list first. The same reader serves the circuit, base and ignore files.
        /// </summary>
        private bool LoadCircuitItems(List<aoiCircuitItem> items, string file)
        {
            items.Clear();
            IniFile ini = new IniFile();
            if (!ini.Load(file)) return false;

            int num = ini["Info"]["Count"].ValueInt32;
            for(int i=0;i<num;i++)
            {
                aoiCircuitItem item = new aoiCircuitItem();
                // Index is reassigned from file position, so after a load it always equals the
                // item's place in the list.
                item.Index = i;
                SectionData sec = ini["I" + i.ToString()];
                item.CircuitType =(aoiCircuitType) sec["CircuitType"].ValueInt32;
                item.Centroid = sec["Centroid"].ValuePointF;
                item.Area = sec["Area"].ValueDouble;
                item.BoundingBox = sec["BoundingBox"].ValueRectangle;
                int num_contours = sec["ContoursNum"].ValueInt32;
                // The contour array is sized from ContoursNum, and each entry is read from key
                // C<k>.
                item.Contours = new PointF[num_contours][];
                
                for (int k = 0; k < item.Contours.Length; k++)
                {
                    item.Contours[k] = sec["C" + k.ToString()].ValuePointFArray;
                }

                items.Add(item);
            }
            
            return true;
        }

        /// <summary>
        /// Writes sections E0, E1, and so on. The edge and end-point enum values are stored as
        /// ints.
        /// </summary>
        private bool SaveEdgeItems(List<aoiEdgeItem> items, string file)
        {
            IniFile ini = new IniFile();
            ini["Info"]["Count"].ValueInt32 = items.Count;

            for (int i = 0; i < items.Count; i++)
            {
                aoiEdgeItem item = items[i];

                SectionData sec = ini["E" + i.ToString()];
                sec["ID"].ValueInt32 = item.ID;
                sec["PadID"].ValueInt32 = item.PadID;
                sec["EdgeType"].ValueInt32 = (int)item.EdgeType;
                sec["PointStart"].ValuePointF = item.PointStart;
                sec["PointEnd"].ValuePointF = item.PointEnd;
                sec["EndPointTypeStart"].ValueInt32 = (int)item.EndPointTypeStart;
                sec["EndPointTypeEnd"].ValueInt32 = (int)item.EndPointTypeEnd;
            }

            return ini.Save(file);
        }

        /// <summary>
        /// Clears the list, then rebuilds each edge and casts the stored ints back to aoiEdgeType
        /// and aoiEndPointType.
        /// </summary>
        private bool LoadEdgeItems(List<aoiEdgeItem> items, string file)
        {
            items.Clear();
            IniFile ini = new IniFile();
            if (!ini.Load(file)) return false;

            int num = ini["Info"]["Count"].ValueInt32;
            for (int i = 0; i < num; i++)
            {
                aoiEdgeItem item = new aoiEdgeItem();
                SectionData sec = ini["E" + i.ToString()];
                item.ID = sec["ID"].ValueInt32;
                item.PadID = sec["PadID"].ValueInt32;
                item.EdgeType = (aoiEdgeType)sec["EdgeType"].ValueInt32;
                item.PointStart =sec["PointStart"].ValuePointF;
                item.PointEnd = sec["PointEnd"].ValuePointF;
                item.EndPointTypeStart = (aoiEndPointType)sec["EndPointTypeStart"].ValueInt32;
                item.EndPointTypeEnd = (aoiEndPointType)sec["EndPointTypeEnd"].ValueInt32;
                items.Add(item);
            }

            return true;
        }

        /// <summary>
        /// Writes sections L0, L1, and so on. The same writer serves the line-width and
        /// line-distance files.
        /// </summary>
        private bool SaveLineCheckItems(List<aoiLineCheckItem> items, string file)
        {
            IniFile ini = new IniFile();
            ini["Info"]["Count"].ValueInt32 = items.Count;

            for (int i = 0; i < items.Count; i++)
            {
                aoiLineCheckItem item = items[i];

                SectionData sec = ini["L" + i.ToString()];
                sec["ID"].ValueInt32 = item.ID;
                sec["PointStart"].ValuePointF = item.PointStart;
                sec["PointEnd"].ValuePointF = item.PointEnd;
                sec["EndPointTypeStart"].ValueInt32 = (int)item.EndPointTypeStart;
                sec["EndPointTypeEnd"].ValueInt32 = (int)item.EndPointTypeEnd;
                sec["CheckWidth"].ValueDouble = item.CheckWidth;
                sec["CheckWidthStart"].ValueDouble = item.CheckWidthStart;
                sec["CheckWidthEnd"].ValueDouble = item.CheckWidthEnd;
            }

            return ini.Save(file);
        }

        /// <summary>
        /// Clears the list first. A file that fails to load leaves it empty and returns false.
        /// </summary>
        private bool LoadLineCheckItems(List<aoiLineCheckItem> items, string file)
        {
            items.Clear();
            IniFile ini = new IniFile();
            if (!ini.Load(file)) return false;

            int num = ini["Info"]["Count"].ValueInt32;
            for (int i = 0; i < num; i++)
            {
                aoiLineCheckItem item = new aoiLineCheckItem();
                SectionData sec = ini["L" + i.ToString()];
                item.ID = sec["ID"].ValueInt32;
                item.PointStart = sec["PointStart"].ValuePointF;
                item.PointEnd = sec["PointEnd"].ValuePointF;
                item.EndPointTypeStart = (aoiEndPointType)sec["EndPointTypeStart"].ValueInt32;
                item.EndPointTypeEnd = (aoiEndPointType)sec["EndPointTypeEnd"].ValueInt32;
                item.CheckWidth = sec["CheckWidth"].ValueDouble;
                item.CheckWidthStart = sec["CheckWidthStart"].ValueDouble;
                item.CheckWidthEnd = sec["CheckWidthEnd"].ValueDouble;
                // A start or end width of zero or less falls back to CheckWidth. For example,
                // CheckWidth 12, start 0 and end 15 give start 12 and end 15.
                if(item.CheckWidthStart<=0)
                {
                    item.CheckWidthStart = item.CheckWidth;
                }

                if (item.CheckWidthEnd <= 0)
                {
                    item.CheckWidthEnd = item.CheckWidth;
                }

                items.Add(item);
            }

            return true;
        }
    }
}
