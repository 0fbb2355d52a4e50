/*
 * Builds DefectInfo for line-width and line-distance defects. DefectType decides which meaning the
 * Less/More/Open/Short flags get, and DefectDispType takes the last matching flag. The bracket
 * reports the diff-ratio range and the fill ratio as percentages, plus the width converted to a
 * length by aoiProcess.
 */
namespace AOIKernel
{
    /// <summary>
    /// 线路缺陷项
    /// </summary>
    public class aoiDefectItemLine : aoiDefectItem
    {
        /// <summary>
        /// 线路缺陷类型
        /// </summary>
        public aoiLineDefectType LineDefectType;
        /// <summary>
        /// 缺陷宽度
        /// </summary>
        public double DefectWidth;
        /// <summary>
        /// 最小差异比例
        /// </summary>
        public double MinDiffRatio;
        /// <summary>
        /// 最大差异比例
        /// </summary>
        public double MaxDiffRatio;
        /// <summary>
        /// 最小填满比例
        /// </summary>
        public double MinFillRatio;

        /// <summary>
        /// 构造
        /// </summary>
        public aoiDefectItemLine() { }

        /// <summary>
        /// 更新缺陷
        /// </summary>
        public override void UpdataDefectInfo()
        {
            // 缺陷显示类型
            DefectDispType = aoiDefectDispType.Unknown;

            string type_str = "";
            // Only a DefectType exactly equal to LineWidth takes the width branch; any other
            // value, including LineDist or a combination, is read as a gap defect. Open is only
            // checked in this branch and Short only in the gap branch.
            if (DefectType == aoiDefectType.LineWidth)
            {
                // Later matches overwrite the display type but append to the text; for example
                // Less with Open gives DefectDispType Open and the text "线细开路".
                if ((LineDefectType & aoiLineDefectType.Less) > 0)
                {
                    DefectDispType = aoiDefectDispType.Thin;
                    type_str += "线细";
                }
                if ((LineDefectType & aoiLineDefectType.More) > 0)
                {
                    DefectDispType = aoiDefectDispType.Thick;
                    type_str += "线粗";
                }
                if ((LineDefectType & aoiLineDefectType.Open) > 0)
                {
                    DefectDispType = aoiDefectDispType.Open;
                    type_str += "开路";
                }
            }
            else
            {
                if ((LineDefectType & aoiLineDefectType.Less) > 0)
                {
                    DefectDispType = aoiDefectDispType.LessGap;
                    type_str += "间距不足";
                }
                if ((LineDefectType & aoiLineDefectType.More) > 0)
                {
                    DefectDispType = aoiDefectDispType.OverGap;
                    type_str += "间距过大";
                }
                if ((LineDefectType & aoiLineDefectType.Short) > 0)
                {
                    DefectDispType = aoiDefectDispType.Short;
                    type_str += "短路";
                }
            }
            
            DefectInfo = string.Format("{0}", type_str);
            // Debug text checks all four flags in both branches, so Short on a width defect
            // appears here even though the label above ignores it.
            if (IsDebugInfo)
            {
                string type_str2 = (DefectType == aoiDefectType.LineWidth) ? "线宽" : "线距";
                type_str = "";
                if ((LineDefectType & aoiLineDefectType.Less) > 0) { type_str += "过小"; }
                if ((LineDefectType & aoiLineDefectType.More) > 0) { type_str += "过大"; }
                if ((LineDefectType & aoiLineDefectType.Open) > 0) { type_str += "开路"; }
                if ((LineDefectType & aoiLineDefectType.Short) > 0) { type_str += "短路"; }
                DefectInfo = string.Format("{0}{1}", type_str2, type_str);
            }
            // Both diff ratios and the fill ratio go through ratio_to_percentage before
            // formatting.
            DefectInfo += string.Format(" [差异比例:{0}%-{1}%, 填满比例:{2}%, 宽:{3}]",
                aoiProcess.ratio_to_percentage(MinDiffRatio),
                aoiProcess.ratio_to_percentage(MaxDiffRatio),
                aoiProcess.ratio_to_percentage(MinFillRatio),
                aoiProcess.pixel_to_um_length(DefectWidth));
        }
    }
}
