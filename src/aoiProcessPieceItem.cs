/*
 * Holds per-inspection processing state at three levels. aoiProcessStripPieceItem keeps the
 * regions and offset for one piece as seen in one strip, its defect totals with per-type counters,
 * and the lists of alignment, edge, line-width, line-distance and pad items processed for it.
 * aoiProcessStripItem holds an array of these entries, and aoiProcessPieceItem gathers the entries
 * making up one piece and derives alignment, defect count and defect type from them on every read.
 * Reset tears the configuration down and lets children free MIL models, while ResetResult clears
 * only results so the same setup can inspect again.
 */
using mjUtility.GEO;
using Matrox.MatroxImagingLibrary;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace AOIKernel
{
    /// <summary>
    /// 料片处理项
    /// </summary>
    public class aoiProcessStripPieceItem
    {
        /// <summary>
        /// Piece ID
        /// </summary>
        public int PieceID;
        /// <summary>
        /// Piece X ID
        /// </summary>
        public int PieceXID;
        /// <summary>
        /// Piece Y ID
        /// </summary>
        public int PieceYID;
        /// <summary>
        /// Strip Piece ID
        /// </summary>
        public int StripPieceID;
        /// <summary>
        /// Current Frame X ID
        /// </summary>
        public int FrameXID;
        /// <summary>
        /// Strip Piece Item
        /// </summary>
        public aoiStripPieceData CamStripPieceItem;
        /// <summary>
        /// Strip料片范围
        /// </summary>
        public Rectangle StripPieceRoi;
        /// <summary>
        /// Strip料片搜索范围
        /// </summary>
        public Rectangle StripPieceSearchRoi;
        /// <summary>
        /// Strip料片匹配范围
        /// </summary>
        public Rectangle StripPieceMatchRoi;
        /// <summary>
        /// Strip料片匹配范围
        /// </summary>
        public Rectangle StripPieceMatchImageRoi;
        /// <summary>
        /// Strip料片匹配范围
        /// </summary>
        public Rectangle StripPieceMatchInspectRoi;
        /// <summary>
        /// Strip偏移量
        /// </summary>
        public Point StripPieceOffset;

        #region 缺陷定义
        /// <summary>
        /// 缺陷数目
        /// </summary>
        public int DefectNum;
        /// <summary>
        /// 缺陷类型
        /// </summary>
        public aoiDefectType DefectType;
        /// <summary>
        /// 缺陷类型数目
        /// </summary>
        private int[] m_defect_type_num;

        /// <summary>
        /// 获取缺陷类型数目
        /// </summary>
        public int GetDefectTypeNum(aoiDefectType def_type)
        {
            // Maps a single-flag value to its bit position: Math.Log(8, 2) is 3, and the 0.001
            // keeps a result such as 2.9999999 from truncating to 2. A combined value maps to its
            // highest bit, so 12 counts under index 3. An index outside the array returns 0.
            int index = (int)(Math.Log((int)def_type, 2) + 0.001);
            int num = 0;
            if ((index >= 0) && (index < m_defect_type_num.Length))
            {
                num = m_defect_type_num[index];
            }
            return num;
        }
        /// <summary>
        /// 设置缺陷类型数目
        /// </summary>
        public void SetDefectTypeNum(aoiDefectType def_type, int num)
        {
            // Same mapping as GetDefectTypeNum; an index outside the array is ignored without
            // error.
            int index = (int)(Math.Log((int)def_type, 2) + 0.001);
            if ((index >= 0) && (index < m_defect_type_num.Length))
            {
                m_defect_type_num[index] = num;
            }
        }
        /// <summary>
        /// 增加缺陷类型数目
        /// </summary>
        public void AddDefectTypeNum(aoiDefectType def_type, int num)
        {
            // Adds to the counter at the same bit position; out-of-range indexes are ignored.
            int index = (int)(Math.Log((int)def_type, 2) + 0.001);
            if ((index >= 0) && (index < m_defect_type_num.Length))
            {
                m_defect_type_num[index] += num;
            }
        }
        #endregion

        #region 处理项
        /// <summary>
        /// 定位匹配项
        /// </summary>
        public List<aoiProcessMatchItem> AlignModels = new List<aoiProcessMatchItem>();
        /// <summary>
        /// 料片偏移表
        /// </summary>
        public OffsetTable PieceOffsetTable = new OffsetTable();

        /// <summary>
        /// 边缘项列表
        /// </summary>
        public List<aoiProcessEdgeItem> EdgeItems = new List<aoiProcessEdgeItem>();
        /// <summary>
        /// 线宽项列表
        /// </summary>
        public List<aoiProcessLineCheckItem> LineWidthItems = new List<aoiProcessLineCheckItem>();
        /// <summary>
        /// 线距项列表
        /// </summary>
        public List<aoiProcessLineCheckItem> LineDistItems = new List<aoiProcessLineCheckItem>();
        /// <summary>
        /// PAD列表
        /// </summary>
        public List<aoiProcessPadItem> PadItems = new List<aoiProcessPadItem>();
        #endregion

        /// <summary>
        /// 构造
        /// </summary>
        public aoiProcessStripPieceItem()
        {
            // One counter per declared aoiDefectType member, so slot k holds the count for the
            // flag at bit k.
            m_defect_type_num = new int[System.Enum.GetValues(typeof(aoiDefectType)).Length];
        }

        /// <summary>
        /// 重置
        /// </summary>
        public void Reset()
        {
            // 定位匹配项
            for (int i = 0; i < AlignModels.Count; i++)
            {
                // Each match item's Reset frees its MIL pattern model, so the list must be reset
                // before it is cleared or the handles would be lost.
                AlignModels[i].Reset();
            }
            AlignModels.Clear();
            // 边缘项列表
            for (int i = 0; i < EdgeItems.Count; i++)
            {
                // Each child's Reset drops its configuration reference and points before the list
                // itself is emptied.
                EdgeItems[i].Reset();
            }
            EdgeItems.Clear();
            // 线宽项列表
            for (int i = 0; i < LineWidthItems.Count; i++)
            {
                LineWidthItems[i].Reset();
            }
            LineWidthItems.Clear();
            // 线距项列表
            for (int i = 0; i < LineDistItems.Count; i++)
            {
                LineDistItems[i].Reset();
            }
            LineDistItems.Clear();
            // PAD列表
            for (int i = 0; i < PadItems.Count; i++)
            {
                PadItems[i].Reset();
            }
            PadItems.Clear();
            PieceOffsetTable.Reset();
        }

        /// <summary>
        /// 重置结果
        /// </summary>
        public void ResetResult()
        {
            // Clears results only: counters, flags and each child's result state are cleared while
            // the lists and their configuration stay, so the next inspection can reuse them.
            DefectNum = 0;
            // Assigning 0 clears every defect flag.
            DefectType = 0;
            
            for (int i = 0; i < m_defect_type_num.Length; i++)
            {
                m_defect_type_num[i] = 0;
            }

            // IsAlign, IsProcessed and IsInspected are fields declared further down in the class.
            IsAlign = false;

            IsProcessed = false;
            IsInspected = false;
            
            for (int i = 0; i < AlignModels.Count; i++)
            {
                AlignModels[i].ResetResult();
            }
            // For edge and line items this empties their sample points, so their Update must run
            // again before the next inspection; pad items keep their edge lists.
            for (int i = 0; i < EdgeItems.Count; i++)
            {
                EdgeItems[i].ResetResult();
            }
            for (int i = 0; i < LineWidthItems.Count; i++)
            {
                LineWidthItems[i].ResetResult();
            }
            for (int i = 0; i < LineDistItems.Count; i++)
            {
                LineDistItems[i].ResetResult();
            }
            for (int i = 0; i < PadItems.Count; i++)
            {
                PadItems[i].ResetResult();
            }
            PieceOffsetTable.Reset();
        }

        /// <summary>
        /// 是否定位
        /// </summary>
        public bool IsAlign;
        /// <summary>
        /// 是否处理结束
        /// </summary>
        public bool IsProcessed;
        /// <summary>
        /// 是否检测结束
        /// </summary>
        public bool IsInspected;

        /// <summary>
        /// 获取PAD项
        /// </summary>
        public aoiProcessPadItem GetPadItem(int pad_id)
        {
            // Linear search that returns the first pad with this ID, or null when none matches, so
            // callers must check for null.
            foreach (aoiProcessPadItem item in PadItems)
            {
                if (item.PadID == pad_id) { return item; }
            }
            return null;
        }
    }

    /// <summary>
    /// Strip处理项
    /// </summary>
    public class aoiProcessStripItem
    {
        public int XID;
        /// <summary>
        /// Piece处理项数组
        /// </summary>
        public aoiProcessStripPieceItem[] StripPieceAry;

        /// <summary>
        /// 重置
        /// </summary>
        public void Reset()
        {
            // The null check lets Reset run on a strip that was never filled or was already reset;
            // the array is dropped afterwards, so later ResetResult calls do nothing.
            if (StripPieceAry != null)
            {
                for (int i = 0; i < StripPieceAry.Length; i++)
                {
                    StripPieceAry[i].Reset();
                }
                StripPieceAry = null;
            }
        }
        /// <summary>
        /// 重置结果
        /// </summary>
        public void ResetResult()
        {
            if (StripPieceAry != null)
            {
                for (int i = 0; i < StripPieceAry.Length; i++)
                {
                    StripPieceAry[i].ResetResult();
                }
            }
        }
    }

    /// <summary>
    /// Panel处理项
    /// </summary>
    public class aoiProcessPieceItem
    {
        /// <summary>
        /// Piece ID
        /// </summary>
        public int PieceID;
        /// <summary>
        /// Piece X ID
        /// </summary>
        public int PieceXID;
        /// <summary>
        /// Piece Y ID
        /// </summary>
        public int PieceYID;
        /// <summary>
        /// Strip Piece处理项列表
        /// </summary>
        public List<aoiProcessStripPieceItem> StripPieceList = new List<aoiProcessStripPieceItem>();
        /// <summary>
        /// 是否定位
        /// </summary>
        public bool IsAlign
        {
            // True only when every strip-piece entry is aligned; an empty list gives true.
            get
            {
                bool result = true;
                for (int i = 0; i < StripPieceList.Count; i++)
                {
                    result &= StripPieceList[i].IsAlign;
                }
                return result;
            }
        }

        #region 缺陷定义
        /// <summary>
        /// 缺陷数目
        /// </summary>
        public int DefectNum
        {
            // Summed from the entries on every read, so it follows their ResetResult; an empty
            // list gives 0.
            get
            {
                int num = 0;
                for (int i = 0; i < StripPieceList.Count; i++)
                {
                    num += StripPieceList[i].DefectNum;
                }
                return num;
            }
        }
        /// <summary>
        /// 缺陷类型
        /// </summary>
        public aoiDefectType DefectType
        {
            // OR of all entries' flags; for example one entry with Base and one with Short give
            // Base|Short.
            get
            {
                aoiDefectType type = 0;
                for (int i = 0; i < StripPieceList.Count; i++)
                {
                    type |= StripPieceList[i].DefectType;
                }
                return type;
            }
        }

        /// <summary>
        /// 获取缺陷类型数目
        /// </summary>
        public int GetDefectTypeNum(aoiDefectType def_type)
        {
            // Each entry applies its own bit-position mapping, so the same def_type is counted the
            // same way across entries.
            int num = 0;
            for (int i = 0; i < StripPieceList.Count; i++)
            {
                num += StripPieceList[i].GetDefectTypeNum(def_type);
            }
            return num;
        }
        #endregion

        /// <summary>
        /// 是否告警
        /// </summary>
        public bool IsAlarm;

        /// <summary>
        /// 构造函数
        /// </summary>
        public aoiProcessPieceItem()
        { }

        /// <summary>
        /// 重置
        /// </summary>
        public void Reset()
        {
            // Only the references are dropped; the entries' own Reset is not called here.
            StripPieceList.Clear();
        }
        /// <summary>
        /// 重置结果
        /// </summary>
        public void ResetResult()
        {
            // Defect totals and alignment are derived from the entries, so only the alarm flag
            // needs clearing.
            IsAlarm = false;
        }
    }
}
