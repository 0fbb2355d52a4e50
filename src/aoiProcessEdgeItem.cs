/*
 * Turns a straight segment given in piece coordinates into evenly spread sample points for
 * inspection. aoiProcessEdgeItem stores the segment's normal and tangent and creates one
 * aoiProcessPointItem per inner point, each carrying the shared normal and its position index.
 * aoiProcessLineCheckItem does the same for line checks, also giving each point a width
 * interpolated between the end widths and two endpoints half the check width away along the
 * normal. Update must run before TestPointCount or the indexer return anything; ResetResult
 * empties the points, and Reset also drops the configuration item.
 */
using mjUtility.GEO;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace AOIKernel
{
    /// <summary>
    /// 边缘处理项
    /// </summary>
    public class aoiProcessEdgeItem
    {
        /// <summary>
        /// 边缘项
        /// </summary>
        private aoiEdgeItem m_edge_item;
        /// <summary>
        /// 边缘项
        /// </summary>
        public aoiEdgeItem EdgeItem { get { return m_edge_item; } }

        /// <summary>
        /// 料片起始坐标点
        /// </summary>
        private PointF m_piece_point_start;
        /// <summary>
        /// 料片结束坐标点
        /// </summary>
        private PointF m_piece_point_end;
        /// <summary>
        /// 料片坐标点
        /// </summary>
        private List<aoiProcessPointItem> m_piece_point_list;

        /// <summary>
        /// 测试点数目
        /// </summary>
        public int TestPointCount { get { return m_piece_point_list.Count; } }
        /// <summary>
        /// 获取点
        /// </summary>
        public aoiProcessPointItem this[int index] { get { return m_piece_point_list[index]; } }

        /// <summary>
        /// 法线向量（指向外侧）
        /// </summary>
        private PointF m_normal_vector;
        /// <summary>
        /// 法线向量（指向外侧）
        /// </summary>
        public PointF NormalVector { get { return m_normal_vector; } }
        /// <summary>
        /// 切线向量（指向终点）
        /// </summary>
        private PointF m_tangent_vector;
        /// <summary>
        /// 切线向量（指向终点）
        /// </summary>
        public PointF TangentVector { get { return m_tangent_vector; } }

        /// <summary>
        /// 构造
        /// </summary>
        public aoiProcessEdgeItem(aoiEdgeItem edge_item)
        {
            m_edge_item = edge_item;
            m_piece_point_list = new List<aoiProcessPointItem>();
        }

        /// <summary>
        /// 更新
        /// </summary>
        public void Update(PointF pcs_pt_start, PointF pcs_pt_end, int test_gap)
        {
            // 起点和终点
            m_piece_point_start = pcs_pt_start;
            m_piece_point_end = pcs_pt_end;

            // 法线向量和切线向量
            m_normal_vector = m_piece_point_start.NormalVector(m_piece_point_end);
            m_tangent_vector = m_piece_point_start.TangentVector(m_piece_point_end);

            // 点列表
            PointF[] point_ary = m_piece_point_start.InterpolatePoints(m_piece_point_end, test_gap);
            // The list is rebuilt from scratch on each Update, so earlier points and their results
            // are discarded.
            m_piece_point_list.Clear();
            if (point_ary.Length >= 2)
            {
                // The first and last entries of the interpolated array are skipped; an array of 5
                // points gives 3 test points, and an array of 2 gives none.
                for (int i = 1; i < point_ary.Length - 1; i++)
                {
                    // Passing the current count as the index numbers points 0, 1, 2 in order along
                    // the segment, which is the order CompareIndex sorts by.
                    aoiProcessPointItem proc_point_item = new aoiProcessPointItem(m_piece_point_list.Count, point_ary[i], m_normal_vector);
                    m_piece_point_list.Add(proc_point_item);
                }
            }
        }

        /// <summary>
        /// 重置
        /// </summary>
        public void Reset()
        {
            // After Reset, EdgeItem returns null.
            m_edge_item = null;
            m_piece_point_list.Clear();
        }
        /// <summary>
        /// 重置结果
        /// </summary>
        public void ResetResult()
        {
            m_piece_point_list.Clear();
        }
    }

    /// <summary>
    /// 线距处理项
    /// </summary>
    public class aoiProcessLineCheckItem
    {
        /// <summary>
        /// 线路检测项
        /// </summary>
        private aoiLineCheckItem m_line_check_item;
        /// <summary>
        /// 线路检测项
        /// </summary>
        public aoiLineCheckItem LineCheckItem { get { return m_line_check_item; } }

        /// <summary>
        /// 料片起始坐标点
        /// </summary>
        private PointF m_piece_point_start;
        /// <summary>
        /// 料片结束坐标点
        /// </summary>
        private PointF m_piece_point_end;
        /// <summary>
        /// 料片坐标点
        /// </summary>
        private List<aoiProcessPointDistItem> m_piece_point_dist_list;

        /// <summary>
        /// 测试点数目
        /// </summary>
        public int TestPointCount { get { return m_piece_point_dist_list.Count; } }
        /// <summary>
        /// 获取点
        /// </summary>
        public aoiProcessPointDistItem this[int index] { get { return m_piece_point_dist_list[index]; } }

        private PointF m_normal_vector;     // Panel法线向量（指向外侧）
        private PointF m_tangent_vector;    // Panel切线向量（指向终点）

        /// <summary>
        /// 构造
        /// </summary>
        public aoiProcessLineCheckItem(aoiLineCheckItem line_check_item)
        {
            m_line_check_item = line_check_item;
            m_piece_point_dist_list = new List<aoiProcessPointDistItem>();
        }

        /// <summary>
        /// 更新
        /// </summary>
        public void Update(PointF pcs_pt_start, PointF pcs_pt_end, double width_start, double width_end, int test_gap)
        {
            // 起点和终点
            m_piece_point_start = pcs_pt_start;
            m_piece_point_end = pcs_pt_end;

            // 法线向量和切线向量
            m_normal_vector = m_piece_point_start.NormalVector(m_piece_point_end);
            m_tangent_vector = m_piece_point_start.TangentVector(m_piece_point_end);

            // 点列表
            PointF[] point_ary = m_piece_point_start.InterpolatePoints(m_piece_point_end, test_gap);
            m_piece_point_dist_list.Clear();
            if (point_ary.Length >= 2)
            {
                // Width is interpolated linearly over the whole array including its ends; with
                // widths 10 and 20 and 6 points the step is 2, and the four inner points get 12,
                // 14, 16 and 18. The length check keeps the divisor above zero.
                double width_step = (width_end - width_start) / (point_ary.Length - 1);
                // For a CheckWidth of 30, each point gets endpoints 15 units either side of it
                // along the normal.
                float half_check_width = (float)m_line_check_item.CheckWidth / 2;
                for (int i = 1; i < point_ary.Length - 1; i++)
                {
                    aoiProcessPointDistItem proc_point_item = new aoiProcessPointDistItem(point_ary[i], m_normal_vector, width_start + i * width_step);
                    proc_point_item.Update(half_check_width);
                    m_piece_point_dist_list.Add(proc_point_item);
                }
            }
        }

        /// <summary>
        /// 重置
        /// </summary>
        public void Reset()
        {
            // Clears the check item that Update reads for the half width, so the object must not
            // be updated after Reset.
            m_line_check_item = null;
            m_piece_point_dist_list.Clear();
        }
        /// <summary>
        /// 重置结果
        /// </summary>
        public void ResetResult()
        {
            m_piece_point_dist_list.Clear();
        }
    }
}
