/*
 * Holds the two color-difference defect kinds: foreign matter on base or circuit, and
 * color-difference short. Each UpdataDefectInfo sets DefectDispType and writes DefectInfo as a
 * readable label, replaced by a light/dark label when IsDebugInfo is set, followed by the area
 * converted with aoiProcess.pixel_to_um_area.
 */
namespace AOIKernel
{
    /// <summary>
    /// 异色缺陷项
    /// </summary>
    public class aoiDefectItemDC : aoiDefectItem
    {
        /// <summary>
        /// 缺陷面积
        /// </summary>
        public double DefectArea;

        /// <summary>
        /// Light, Dark or LightAndDark; only the exact Light and Dark values get their own words,
        /// and anything else is shown with the combined label.
        /// </summary>
        public aoiDCDefectType DCDefectType;

        /// <summary>
        /// 构造
        /// </summary>
        public aoiDefectItemDC() { }

        /// <summary>
        /// 更新缺陷
        /// </summary>
        public override void UpdataDefectInfo()
        {
            // 缺陷显示类型
            DefectDispType = aoiDefectDispType.Unknown;

            string type_str = "";
            // Exact comparisons: only a DefectType equal to Base or to Circuit is mapped, so a
            // combined or other value keeps Unknown and an empty prefix, giving just "异物".
            if (DefectType == aoiDefectType.Base)
            {
                DefectDispType = aoiDefectDispType.Base;
                type_str = "瓷面";
            }
            else if (DefectType == aoiDefectType.Circuit)
            {
                DefectDispType = aoiDefectDispType.Circuit;
                type_str = "线路";
            }
            DefectInfo = string.Format("{0}异物", type_str);

            // Debug mode replaces the readable label with the light/dark classification; for
            // example Dark gives "异色暗".
            if (IsDebugInfo)
            {
                type_str = "亮暗";
                if (DCDefectType == aoiDCDefectType.Dark) { type_str = "暗"; }
                else if (DCDefectType == aoiDCDefectType.Light) { type_str = "亮"; }
                DefectInfo = string.Format("异色{0}", type_str);
            }

            // 缺陷类型
            string dc_type = "";
            // LightAndDark leaves dc_type empty, so the bracket then ends with ", ]".
            if (DCDefectType == aoiDCDefectType.Dark) { dc_type = "黑"; }
            else if (DCDefectType == aoiDCDefectType.Light) { dc_type = "白"; }
            DefectInfo += string.Format(" [面积:{0}, {1}]", aoiProcess.pixel_to_um_area(DefectArea), dc_type);
        }
    }

    /// <summary>
    /// 异色缺陷项
    /// </summary>
    public class aoiDefectItemShort : aoiDefectItem
    {
        /// <summary>
        /// 缺陷面积
        /// </summary>
        public double DefectArea;

        public aoiDCDefectType DCDefectType;

        /// <summary>
        /// 构造
        /// </summary>
        public aoiDefectItemShort() { }

        /// <summary>
        /// 更新缺陷
        /// </summary>
        public override void UpdataDefectInfo()
        {
            // 缺陷显示类型
            DefectDispType = aoiDefectDispType.Short;

            // The display type is always Short here, whatever DefectType holds.
            string type_str = "异色短路";
            DefectInfo = string.Format("{0}", type_str);

            if (IsDebugInfo)
            {
                type_str = "亮暗";
                if (DCDefectType == aoiDCDefectType.Dark) { type_str = "暗"; }
                else if (DCDefectType == aoiDCDefectType.Light) { type_str = "亮"; }
                DefectInfo = string.Format("异色短路{0}", type_str);
            }
            
            // Unlike the DC item, no light/dark tag follows the area.
            DefectInfo += string.Format(" [面积:{0}]", aoiProcess.pixel_to_um_area(DefectArea));
        }
    }
}
