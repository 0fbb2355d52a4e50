/*
 * Turns an edge defect's concave/convex flags, edge class, area and width into a display type and
 * a readable DefectInfo text. When IsDebugInfo is set, the text names the raw flags instead, and
 * pixel values are converted by aoiProcess.
 */
namespace AOIKernel
{
    /// <summary>
    /// 边缘缺陷项
    /// </summary>
    public class aoiDefectItemEdge : aoiDefectItem
    {
        /// <summary>
        /// 边缘缺陷类型
        /// </summary>
        public aoiEdgeDefectType EdgeDefectType;
        /// <summary>
        /// 边缘类型
        /// </summary>
        public aoiEdgeType EdgeType;
        /// <summary>
        /// 缺陷面积
        /// </summary>
        public double DefectArea;
        /// <summary>
        /// 缺陷宽度
        /// </summary>
        public double DefectWidth;

        /// <summary>
        /// 构造
        /// </summary>
        public aoiDefectItemEdge() { }

        /// <summary>
        /// 更新缺陷
        /// </summary>
        public override void UpdataDefectInfo()
        {
            // 缺陷显示类型
            DefectDispType = aoiDefectDispType.Unknown;

            // type_str stays empty when no concave or convex flag is set, and DefectDispType then
            // stays Unknown.
            string type_str = "";
            // Absolute or relative concavity both count as a nick.
            if (((EdgeDefectType & aoiEdgeDefectType.ConcaveAbs) > 0) || ((EdgeDefectType & aoiEdgeDefectType.ConcaveRel) > 0))
            {
                DefectDispType = aoiDefectDispType.Nick;
                type_str += "缺口";
            }
            // This test is independent of the one above, so an item with both concave and convex
            // flags ends as Bulb while its text reads "缺口凸起".
            if (((EdgeDefectType & aoiEdgeDefectType.ConvexAbs) > 0) || ((EdgeDefectType & aoiEdgeDefectType.ConvexRel) > 0))
            {
                DefectDispType = aoiDefectDispType.Bulb;
                type_str += "凸起";
            }

            DefectInfo = string.Format("{0}", type_str);
            // Debug text names each of the four flags that is set, in fixed order, replacing the
            // label built above.
            if (IsDebugInfo)
            {
                type_str = "";
                if ((EdgeDefectType & aoiEdgeDefectType.ConcaveAbs) > 0) { type_str += "绝对凹陷"; }
                if ((EdgeDefectType & aoiEdgeDefectType.ConcaveRel) > 0) { type_str += "相对凹陷"; }
                if ((EdgeDefectType & aoiEdgeDefectType.ConvexAbs) > 0) { type_str += "绝对凸起"; }
                if ((EdgeDefectType & aoiEdgeDefectType.ConvexRel) > 0) { type_str += "相对凸起"; }

                DefectInfo = string.Format("边缘{0}", type_str);
            }

            // 缺陷类别
            string type_str2 = "";
            // Edge types other than Thin, Pad or Ground leave the category empty.
            if (EdgeType == aoiEdgeType.Thin) { type_str2 = "细线"; }
            else if (EdgeType == aoiEdgeType.Pad) { type_str2 = "焊盘"; }
            else if (EdgeType == aoiEdgeType.Ground) { type_str2 = "其他"; }

            // 缺陷信息
            DefectInfo += string.Format(" [面积:{0}, 宽:{1}, {2}]", aoiProcess.pixel_to_um_area(DefectArea), aoiProcess.pixel_to_um_length(DefectWidth), type_str2);
        }
    }
}
