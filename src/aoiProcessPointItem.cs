/*
 * Defines the per-sample records produced by the edge and line-check processing items.
 * aoiProcessPointItem stores a point on an edge, the segment's normal, a signed offset found by
 * testing and the resulting edge defect flags. aoiProcessPointDistItem stores a point on a
 * line-check segment, its expected width, two endpoints that Update places either side of it along
 * the normal, the offsets found outward from each endpoint, a measured width and line defect
 * flags. Getters turn the stored offsets into coordinates.
 */
using System;
using System.Drawing;
using mjUtility.GEO;

namespace AOIKernel
{
    /// <summary>
    /// 边缘处理点项
    /// </summary>
    public class aoiProcessPointItem
    {
        /// <summary>
        /// 素引
        /// </summary>
        private int m_index;
        /// <summary>
        /// 素引
        /// </summary>
        public int Index { get { return m_index; } }

        /// <summary>
        /// 料片坐标点
        /// </summary>
        private PointF m_piece_point;
        /// <summary>
        /// 料片坐标点
        /// </summary>
        public PointF PiecePoint { get { return m_piece_point; } }
        /// <summary>
        /// 法线向量
        /// </summary>
        private PointF m_normal_vector;
        /// <summary>
        /// 法线向量
        /// </summary>
        public PointF NormalVector { get { return m_normal_vector; } }

        /// <summary>
        /// 测试值
        /// </summary>
        private int m_test_value;
        /// <summary>
        /// 测试值
        /// </summary>
        public int TestValue { get { return m_test_value; } }

        /// <summary>
        /// 测试边缘缺陷
        /// </summary>
        private aoiEdgeDefectType m_test_defect_type;
        /// <summary>
        /// 测试边缘缺陷
        /// </summary>
        public aoiEdgeDefectType TestDefectType { get { return m_test_defect_type; } }

        /// <summary>
        /// 构造
        /// </summary>
        public aoiProcessPointItem(int index, PointF piece_point, PointF normal_vector)
        {
            m_index = index;
            m_piece_point = piece_point;
            m_normal_vector = normal_vector;

            // Unknown marks a point not yet tested; SetTestDefectResult replaces it, with None
            // when no defect flag is set.
            m_test_defect_type = aoiEdgeDefectType.Unknown;
        }

        /// <summary>
        /// 设置测试值
        /// </summary>
        public void SetTestValue(int value)
        {
            m_test_value = value;
        }

        /// <summary>
        /// 获取测试点
        /// </summary>
        public PointF GetTestPoint()
        {
            // Moves from the point along the normal by the test value; for point (100,50), normal
            // (0,-1) and value 3 the test point is (100,47), and a negative value moves the other
            // way.
            return new PointF(m_piece_point.X + (m_normal_vector.X * m_test_value), m_piece_point.Y + (m_normal_vector.Y * m_test_value));
        }
        /// <summary>
        /// 设置测试缺陷结果
        /// </summary>
        public void SetTestDefectResult(bool is_convex_abs, bool is_convex_rel, bool is_concave_abs, bool is_concave_rel)
        {
            // Starts from None and ORs in each true flag, so convex and concave flags can be set
            // together, and all false gives None.
            m_test_defect_type = aoiEdgeDefectType.None;
            if (is_convex_abs) { m_test_defect_type |= aoiEdgeDefectType.ConvexAbs; }
            if (is_convex_rel) { m_test_defect_type |= aoiEdgeDefectType.ConvexRel; }
            if (is_concave_abs) { m_test_defect_type |= aoiEdgeDefectType.ConcaveAbs; }
            if (is_concave_rel) { m_test_defect_type |= aoiEdgeDefectType.ConcaveRel; }
        }

        /// <summary>
        /// 匹配判断函数
        /// </summary>
        public static int CompareIndex(aoiProcessPointItem item1, aoiProcessPointItem item2)
        {
            // Comparison for List.Sort that orders points by ascending Index; equal indexes
            // compare as 0.
            if (item1.Index < item2.Index) return -1;
            else if (item1.Index > item2.Index) return 1;
            else return 0;
        }
    }

    /// <summary>
    /// 线距处理点项
    /// </summary>
    public class aoiProcessPointDistItem
    {
        /// <summary>
        /// 料片坐标点 
        /// </summary>
        private PointF m_piece_point;
        /// <summary>
        /// 料片坐标点 
        /// </summary>
        public PointF PiecePoint { get { return m_piece_point; } }
        /// <summary>
        /// 法线向量
        /// </summary>
        private PointF m_normal_vector;
        /// <summary>
        /// 法线向量
        /// </summary>
        public PointF NormalVector { get { return m_normal_vector; } }
        /// <summary>
        /// 料片宽度
        /// </summary>
        private double m_piece_width;
        /// <summary>
        /// 料片宽度
        /// </summary>
        public double PieceWidth { get { return m_piece_width; } }

        /// <summary>
        /// 端点1
        /// </summary>
        private PointF m_end_point1;
        /// <summary>
        /// 端点1
        /// </summary>
        public PointF EndPoint1 { get { return m_end_point1; } }
        /// <summary>
        /// 端点2
        /// </summary>
        private PointF m_end_point2;
        /// <summary>
        /// 端点2
        /// </summary>
        public PointF EndPoint2 { get { return m_end_point2; } }

        /// <summary>
        /// 测试边缘值1
        /// </summary>
        private int m_test_edge_value1;
        /// <summary>
        /// 测试边缘值1
        /// </summary>
        public int TestEdgeValue1 { get { return m_test_edge_value1; } }
        /// <summary>
        /// 测试边缘值2
        /// </summary>
        private int m_test_edge_value2;
        /// <summary>
        /// 测试边缘值2
        /// </summary>
        public int TestEdgeValue2 { get { return m_test_edge_value2; } }
        /// <summary>
        /// 测试线宽
        /// </summary>
        private int m_test_width;
        /// <summary>
        /// 测试线宽
        /// </summary>
        public int TestWidth { get { return m_test_width; } }

        /// <summary>
        /// 测试边缘值数目
        /// </summary>
        public int TestEdgeValueCount { get { return m_test_edge_value1 + m_test_edge_value2; } }
        /// <summary>
        /// 测试边缘点1
        /// </summary>
        public PointF GetTestEdgePoint1
        {
            // Moves from endpoint 1 against the normal, away from endpoint 2; for endpoint (-5,0),
            // normal (1,0) and value 2 the result is (-7,0).
            get { return new PointF(m_end_point1.X - NormalVector.X * m_test_edge_value1, m_end_point1.Y - NormalVector.Y * m_test_edge_value1); }
        }
        /// <summary>
        /// 测试边缘点2
        /// </summary>
        public PointF GetTestEdgePoint2
        {
            // Moves from endpoint 2 along the normal; endpoint (5,0), normal (1,0) and value 3
            // give (8,0).
            get { return new PointF(m_end_point2.X + NormalVector.X * m_test_edge_value2, m_end_point2.Y + NormalVector.Y * m_test_edge_value2); }
        }
        /// <summary>
        /// 测试边缘向量1
        /// </summary>
        public PointF NormalVector1
        {
            // Negated normal, the direction in which GetTestEdgePoint1 moves as TestEdgeValue1
            // grows.
            get { return new PointF(-NormalVector.X, -NormalVector.Y); }
        }
        /// <summary>
        /// 测试边缘向量2
        /// </summary>
        public PointF NormalVector2
        {
            get { return NormalVector; }
        }

        /// <summary>
        /// 测试线距素宽
        /// </summary>
        private aoiLineDefectType m_test_defect_type;
        /// <summary>
        /// 测试线距素宽
        /// </summary>
        public aoiLineDefectType TestDefectType { get { return m_test_defect_type; } }

        /// <summary>
        /// 构造函数
        /// </summary>
        public aoiProcessPointDistItem(PointF piece_point, PointF normal_vector, double piece_width)
        {
            m_piece_point = piece_point;
            m_normal_vector = normal_vector;
            // The width is the value the line-check item interpolated for this point.
            m_piece_width = piece_width;
        }

        /// <summary>
        /// 更新
        /// </summary>
        public void Update(float inflate)
        {
            // ExtendVector gets -inflate and +inflate, which puts the endpoints on opposite sides
            // of the point along the normal; inflate is half the check item's CheckWidth.
            m_end_point1 = m_piece_point.ExtendVector(m_normal_vector, -inflate);
            m_end_point2 = m_piece_point.ExtendVector(m_normal_vector, inflate);
        }

        /// <summary>
        /// 设置测试边缘值
        /// </summary>
        public void SetTestEdgeValue(int test_value1, int test_value2)
        {
            // Both values are stored together, and TestEdgeValueCount reports their sum.
            m_test_edge_value1 = test_value1;
            m_test_edge_value2 = test_value2;
        }

        /// <summary>
        /// 设置测试线宽
        /// </summary>
        public void SetTestWidth(int value)
        {
            m_test_width = value;
        }
        
        /// <summary>
        /// 设置测试缺陷结果
        /// </summary>
        public void SetTestDefectResult(bool is_less, bool is_more, bool is_open, bool is_short)
        {
            // Starts with no flags and ORs in each true condition; all false leaves 0.
            m_test_defect_type = 0;
            if (is_less) { m_test_defect_type |= aoiLineDefectType.Less; }
            if (is_more) { m_test_defect_type |= aoiLineDefectType.More; }
            if (is_open) { m_test_defect_type |= aoiLineDefectType.Open; }
            if (is_short) { m_test_defect_type |= aoiLineDefectType.Short; }
        }
    }
}
