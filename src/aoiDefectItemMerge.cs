/*
 * Groups several defect items into one reported defect. AddDefectItem seeds IDs and rectangles
 * from the first child, then widens the rectangles and ORs DefectType for each later child.
 * UpdataDefectInfo refreshes every child, ORs their display types and picks a single label by
 * fixed priority, or lists the children's own texts in debug mode.
 */
using System.Collections.Generic;
using System.Drawing;

namespace AOIKernel
{
    /// <summary>
    /// 合并缺陷项
    /// </summary>
    public class aoiDefectItemMerge : aoiDefectItem
    {
        /// <summary>
        /// 缺陷列表
        /// </summary>
        public List<aoiDefectItem> DefectItemList = new List<aoiDefectItem>();

        /// <summary>
        /// 构造
        /// </summary>
        public aoiDefectItemMerge()
        {
            IsMergeDefect = true;
        }

        /// <summary>
        /// 更新缺陷
        /// </summary>
        public override void UpdataDefectInfo()
        {
            DefectDispType = aoiDefectDispType.Unknown;
            // Each child must run UpdataDefectInfo before its DefectDispType is read, since that
            // call is what sets it.
            foreach (aoiDefectItem item in DefectItemList)
            {
                item.UpdataDefectInfo();
                DefectDispType |= item.DefectDispType;
            }

            DefectInfo = "";
            // Priority is Open, Short, LessGap, Bulb, Nick, Circuit, Thin, Thick, Base; for
            // example children giving Thin and Short yield only "短路". If none of these nine is
            // present, the full value goes to the helper, which can still label OverGap or return
            // an empty string.
            if ((DefectDispType & aoiDefectDispType.Open) == aoiDefectDispType.Open)
            {
                DefectInfo = GetDefectDsipTypeStr(aoiDefectDispType.Open);
            }
            else if ((DefectDispType & aoiDefectDispType.Short) == aoiDefectDispType.Short)
            {
                DefectInfo = GetDefectDsipTypeStr(aoiDefectDispType.Short);
            }
            else if ((DefectDispType & aoiDefectDispType.LessGap) == aoiDefectDispType.LessGap)
            {
                DefectInfo = GetDefectDsipTypeStr(aoiDefectDispType.LessGap);
            }
            else if ((DefectDispType & aoiDefectDispType.Bulb) == aoiDefectDispType.Bulb)
            {
                DefectInfo = GetDefectDsipTypeStr(aoiDefectDispType.Bulb);
            }
            else if ((DefectDispType & aoiDefectDispType.Nick) == aoiDefectDispType.Nick)
            {
                DefectInfo = GetDefectDsipTypeStr(aoiDefectDispType.Nick);
            }
            else if ((DefectDispType & aoiDefectDispType.Circuit) == aoiDefectDispType.Circuit)
            {
                DefectInfo = GetDefectDsipTypeStr(aoiDefectDispType.Circuit);
            }
            else if ((DefectDispType & aoiDefectDispType.Thin) == aoiDefectDispType.Thin)
            {
                DefectInfo = GetDefectDsipTypeStr(aoiDefectDispType.Thin);
            }
            else if ((DefectDispType & aoiDefectDispType.Thick) == aoiDefectDispType.Thick)
            {
                DefectInfo = GetDefectDsipTypeStr(aoiDefectDispType.Thick);
            }
            else if ((DefectDispType & aoiDefectDispType.Base) == aoiDefectDispType.Base)
            {
                DefectInfo = GetDefectDsipTypeStr(aoiDefectDispType.Base);
            }
            else
            {
                DefectInfo = GetDefectDsipTypeStr(DefectDispType);
            }

            // Debug output joins each child's DefectInfo with '|', and each child formats by its
            // own IsDebugInfo flag; an empty child list gives an empty string.
            if (IsDebugInfo)
            {
                DefectInfo = "";
                foreach (aoiDefectItem item in DefectItemList)
                {
                    item.UpdataDefectInfo();
                    DefectInfo += string.Format("{0}|", item.DefectInfo);
                }
                DefectInfo = DefectInfo.TrimEnd('|');
            }
        }

        /// <summary>
        /// 添加缺陷项
        /// </summary>
        public void AddDefectItem(aoiDefectItem def_item)
        {
            // Count is checked before the Add below, so the first child sets the item's IDs; later
            // children's IDs are never compared.
            if (DefectItemList.Count == 0)
            {
                StripID = def_item.StripID;
                PieceID = def_item.PieceID;
                StripPieceID = def_item.StripPieceID;
                StripDefectRoi = def_item.StripDefectRoi;
                PanelDefectRoi = def_item.PanelDefectRoi;
                PieceDefectRoi = def_item.PieceDefectRoi;
                DefectType = def_item.DefectType;
                DefectDispType = def_item.DefectDispType;
            }
            else
            {
                // Union yields the smallest rectangle holding both; for example (0,0,10,10) with
                // (20,5,10,10) gives (0,0,30,15).
                StripDefectRoi = Rectangle.Union(StripDefectRoi, def_item.StripDefectRoi);
                PanelDefectRoi = Rectangle.Union(PanelDefectRoi, def_item.PanelDefectRoi);
                PieceDefectRoi = Rectangle.Union(PieceDefectRoi, def_item.PieceDefectRoi);
                DefectType |= def_item.DefectType;
            }
            DefectItemList.Add(def_item);
        }
    }
}
