using Matrox.MatroxImagingLibrary;
using mjUtility;
using System;

namespace AOIKernel
{
    //FrameXPriorityID : Center to Outer Order
    //FrameYPriorityID : Center to Outer Order
    public class aoiFrameItem
    {
        public int PanelID;
        public int FrameXID;
        public int FrameYID;
        public int FrameXPriorityID;
        public int FrameYPriorityID;

        /// <summary>
        /// The resulting Buffer of snapped Image itself. 8bit Mono
        /// </summary>
        public MIL_ID MILFrameImage8 = MIL.M_NULL;
        public aoiFrameItem(){}

        /// <summary>
        /// Release the Image
        /// </summary>
        public void Release()
        {
            // Frames whose image was never allocated hold M_NULL and skip the free.
            if (MILFrameImage8 != MIL.M_NULL)
            {
                MIL.MbufFree(MILFrameImage8);
                // Resetting to M_NULL makes a repeated Release a no-op instead of freeing the same
                // MIL buffer twice.
                MILFrameImage8 = MIL.M_NULL;
            }
        }
    }
}
