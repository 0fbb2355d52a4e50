/*
 * Defines the abstract record for one inspection defect and the light/dark classification used by
 * color-difference defects. An item carries its strip, piece and strip-piece IDs, its rectangle in
 * strip, panel and piece coordinates, a strip polygon, two MIL image buffers, and flag-valued
 * detection and display types. Subclasses compute DefectDispType and the readable DefectInfo text
 * in UpdataDefectInfo, while the two string properties run the static helpers over the current
 * flags. Reset releases the image buffers the item holds.
 */
using System;
using System.Drawing;
using Matrox.MatroxImagingLibrary;

namespace AOIKernel
{
    #region 缺陷类型定义
    /// <summary>
    /// 异色缺陷类型
    /// </summary>
    public enum aoiDCDefectType
    {
        /// <summary>
        /// 亮
        /// </summary>
        Light = 0x1,
        /// <summary>
        /// 暗
        /// </summary>
        Dark = 0x2,

        /// <summary>
        /// 亮暗
        /// </summary>
        LightAndDark = 0x3,
    }
#endregion

    /// <summary>
    /// 缺陷项
    /// </summary>
    public abstract class aoiDefectItem
    {
        /// <summary>
        /// 缺陷类型显示字符串
        /// </summary>
        public string DefectTypeStr { get { return GetDefectTypeStr(DefectType); } }
        /// <summary>
        ///  缺陷显示类型字符串
        /// </summary>
        public string DefectDsipTypeStr { get { return GetDefectDsipTypeStr(DefectDispType); } }

        /// <summary>
        /// Strip ID
        /// </summary>
        public int StripID;
        /// <summary>
        /// Piece ID
        /// </summary>
        public int PieceID;
        /// <summary>
        /// Strip Piece ID
        /// </summary>
        public int StripPieceID;
        /// <summary>
        /// Strip 缺陷区域
        /// </summary>
        public Rectangle StripDefectRoi;
        /// <summary>
        /// Panel 缺陷区域
        /// </summary>
        public Rectangle PanelDefectRoi;
        /// <summary>
        /// Piece 缺陷区域
        /// </summary>
        public Rectangle PieceDefectRoi;
        /// <summary>
        /// Strip 多边形（用于解决跨块图像重复检测造成缺陷重复上报的问题）
        /// </summary>
        public PointF[] StripPolygon;
        /// <summary>
        /// MIL影像区域：Strip
        /// </summary>
        public MIL_ID MILDefectImage1 = MIL.M_NULL;
        /// <summary>
        /// Second MIL buffer handle held by the item; like MILDefectImage1 it starts as M_NULL and
        /// is freed only by Reset.
        /// </summary>
        public MIL_ID MILDefectImage8 = MIL.M_NULL;

        /// <summary>
        /// 是否是拼接缺陷
        /// </summary>
        public bool IsMergeDefect;
        /// <summary>
        /// 检测类型
        /// </summary>
        public aoiDefectType DefectType;
        /// <summary>
        /// 显示类型
        /// </summary>
        public aoiDefectDispType DefectDispType;

        /// <summary>
        /// 是否为调试信息
        /// </summary>
        public bool IsDebugInfo;
        /// <summary>
        /// 缺陷信息
        /// </summary>
        public string DefectInfo;

        /// <summary>
        /// Protected, so items are only created through subclasses; fields start at their defaults,
        /// with both image handles at M_NULL from their initializers.
        /// </summary>
        protected aoiDefectItem()
        { }

        /// <summary>
        /// 更新缺陷
        /// </summary>
        public abstract void UpdataDefectInfo();
        /// <summary>
        /// 重置
        /// </summary>
        public void Reset()
        {
            // Each handle is freed only when set and then set back to M_NULL, so Reset can run
            // repeatedly, or on an item that never got images, without freeing a buffer twice.
            if (MILDefectImage1 != MIL.M_NULL)
            {
                MIL.MbufFree(MILDefectImage1);
                MILDefectImage1 = MIL.M_NULL;
            }

            if (MILDefectImage8 != MIL.M_NULL)
            {
                MIL.MbufFree(MILDefectImage8);
                MILDefectImage8 = MIL.M_NULL;
            }
        }
        /// <summary>
        /// 获取缺陷类型字符串
        /// </summary>
        public static string GetDefectTypeStr(aoiDefectType def_type)
        {
            // Each of the six detection flags that is present appends its label plus '|', and the
            // trailing '|' is trimmed; for example Base with Short gives "瓷面异物|短路", and a value
            // with none of these flags gives an empty string.
            string result = "";
            if ((def_type & aoiDefectType.Base) > 0) { result += "瓷面异物|"; }
            if ((def_type & aoiDefectType.Circuit) > 0) { result += "线路异色|"; }
            if ((def_type & aoiDefectType.Edge) > 0) { result += "边缘缺失|"; }
            if ((def_type & aoiDefectType.LineWidth) > 0) { result += "线宽缺失|"; }
            if ((def_type & aoiDefectType.LineDist) > 0) { result += "线距缺失|"; }
            if ((def_type & aoiDefectType.Short) > 0) { result += "短路|"; }
            result = result.TrimEnd('|');
            return result;
        }
        /// <summary>
        /// 获取缺陷类型ID字符串
        /// </summary>
        public static string GetDefectTypeIDStr(aoiDefectType def_type)
        {
            // Walks every declared aoiDefectType member and keeps the numeric value of each member
            // that shares any bit with def_type, joined by '_'; a member whose value is 0 can
            // never match.
            string result = "";
            foreach (int value in System.Enum.GetValues(typeof(aoiDefectType)))
            {
                if ((value & (int)def_type) > 0)
                {
                    result += value.ToString() + "_";
                }
            }
            result = result.TrimEnd('_');
            // When nothing matched, for example for def_type 0, the result is "0" rather than
            // empty.
            if (string.IsNullOrEmpty(result))
            {
                result = "0";
            }
            return result;
        }

        /// <summary>
        /// 获取缺陷类型字符串
        /// </summary>
        public static string GetDefectDsipTypeStr(aoiDefectDispType def_type)
        {
            // Same scheme over the ten display flags; the order of the tests fixes the order of
            // the labels, and Circuit gets a different label here than in the detection-type
            // helper.
            string result = "";
            if ((def_type & aoiDefectDispType.Base) > 0) { result += "瓷面异物|"; }
            if ((def_type & aoiDefectDispType.Circuit) > 0) { result += "漏瓷|"; }
            if ((def_type & aoiDefectDispType.Nick) > 0) { result += "缺口|"; }
            if ((def_type & aoiDefectDispType.Bulb) > 0) { result += "凸起|"; }
            if ((def_type & aoiDefectDispType.Thin) > 0) { result += "线细|"; }
            if ((def_type & aoiDefectDispType.Thick) > 0) { result += "线粗|"; }
            if ((def_type & aoiDefectDispType.Open) > 0) { result += "开路|"; }
            if ((def_type & aoiDefectDispType.Short) > 0) { result += "短路|"; }
            if ((def_type & aoiDefectDispType.LessGap) > 0) { result += "间距不足|"; }
            if ((def_type & aoiDefectDispType.OverGap) > 0) { result += "间距过大|"; }
            result = result.TrimEnd('|');
            return result;
        }
    }
}
