using mjUtility.GEO;
using System.Collections.Generic;

namespace AOIKernel
{
    /// <summary>
    /// PAD处理项
    /// </summary>
    public class aoiProcessPadItem
    {
        /// <summary>
        /// ID
        /// </summary>
        private int m_pad_id;
        /// <summary>
        /// ID
        /// </summary>
        public int PadID { get { return m_pad_id; } }

        /// <summary>
        /// 边缘项列表
        /// </summary>
        private List<aoiProcessEdgeItem> m_edge_items = new List<aoiProcessEdgeItem>();
        /// <summary>
        /// 边缘项列表
        /// </summary>
        public List<aoiProcessEdgeItem> EdgeItems { get { return m_edge_items; } }

        /// <summary>
        /// 构造
        /// </summary>
        public aoiProcessPadItem(int pad_id)
        {
            m_pad_id = pad_id;
        }

        /// <summary>
        /// 重置
        /// </summary>
        public void Reset()
        {
            // Only drops references. The edge items are not Reset here, so their owner must
            // release them.
            m_edge_items.Clear();
        }
        /// <summary>
        /// 重置结果
        /// </summary>
        public void ResetResult()
        {
        }
    }
}
