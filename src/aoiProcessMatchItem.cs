using Matrox.MatroxImagingLibrary;
using System.Drawing;

namespace AOIKernel
{
    /// <summary>
    /// 组件匹配项
    /// </summary>
    public class aoiProcessMatchItem
    {
        /// <summary>
        /// 素引
        /// </summary>
        public int Index;
        /// <summary>
        /// 匹配区域
        /// </summary>
        public Rectangle Roi;
        /// <summary>
        /// MIL影像区域：Search->Strip
        /// </summary>
        public MIL_ID MILAlignModel = MIL.M_NULL;


        /// <summary>
        /// 是否定位
        /// </summary>
        public bool IsAlign;
        /// <summary>
        /// Strip偏差
        /// </summary>
        public Point MatchOffset;

        /// <summary>
        /// 构造
        /// </summary>
        public aoiProcessMatchItem() { }

        /// <summary>
        /// 重置
        /// </summary>
        public void Reset()
        {
            // Alignment models are freed with MpatFree, not MbufFree. Reset is repeatable because
            // the handle is set back to M_NULL.
            if (MILAlignModel != MIL.M_NULL)
            {
                MIL.MpatFree(MILAlignModel);
                MILAlignModel = MIL.M_NULL;
            }
        }
        /// <summary>
        /// 重置结果
        /// </summary>
        public void ResetResult()
        {
            // Clears only the match outcome; the model handle and Roi survive for the next run.
            IsAlign = false;
            MatchOffset = Point.Empty;
        }
    }
}
