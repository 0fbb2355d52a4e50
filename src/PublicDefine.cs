/*
 * Declares two event-handler delegate signatures and the enumerations that classify procedures,
 * panel results, circuit and edge kinds, defects, modes and endpoint states. Several enums give
 * members power-of-two values so they can be combined bitwise.
 */
using System;

namespace AOIKernel
{
    public delegate void ProcedureMessageEventHandler(object sender, ProcedureMessageEventArgs e);
    public delegate void CaptureDoneEventHandler(object sender, CaptureDoneEventArgs e);

     public enum aoiProcedureDefine
    {
        Hoem=0,
        Park,
        Scan,
        AutoLoad,
        AutoUnload,
    }
    public enum aoiProcessPanelResult
    {
        /// <summary>
        /// Undefined is -99, outside the 0 and 1 of OK and NG, so a zero-initialized value of this
        /// enum reads as OK, not Undefined.
        /// </summary>
        Undefined = -99,
         OK=0,
         NG=1,
    }
    public enum aoiCircuitType
    {
        Ground = 0,
        Thin,
        Circle,
        Ring,
        Pad,
        Base,
        Ignore,
    }

    /// <summary>
    /// Ground and Thin share their numbers with aoiCircuitType, but Pad is 2 here and 4 there, so
    /// an integer cast between the two enums turns Pad into Circle.
    /// </summary>
    public enum aoiEdgeType
    {
        Ground = 0,
        Thin = 1,
        Pad = 2
    }


    public enum aoiDefectType
    {
        Circuit = 0x0001,
        Base = 0x0002,
        Edge = 0x0004,
        LineWidth = 0x0008,
        LineDist = 0x0010,
        Short = 0x0020,
    }

     public enum aoiProduceMode
    {
        Auto,
        Manual,
        Edit
    }


     public enum aoiDefectDispType
     {
         Unknown = 0,
         Circuit=0x0001,
         Base=0x0002,
         Nick=0x0004,
         Bulb=0x0008,
         Thin=0x0010,
         Thick=0x0020,
         Open=0x0040,
         Short=0x0080,
         LessGap=0x0100,
         OverGap=0x0200,
         }

      [Flags()]
         public enum aoiEdgeDefectType
         {
             /// <summary>
             /// Unknown is -1 with every bit set, so a mask or HasFlag test for any member also
             /// succeeds on Unknown.
             /// </summary>
             Unknown = -1,
             None = 0,
             ConcaveAbs = 1,
             ConcaveRel = 2,
             ConvexAbs = 4,
             ConvexRel = 8,
         }

         [Flags()]
         public enum aoiLineDefectType
         {
             Less = 1,
             More = 2,
             Open = 4,
             Short = 8,
         }

         public enum aoiLearnType
         {
             LearnPieceRegion = 0,
         }


         public enum aoiCAMHoleType
         {
         Through=0,
         Plugging=1,
         }

     public enum aoiEndPointType
         {
         Normal=1,
         Alarm=2,
         Reflex =6,
         InferiorLight=10,
         InferiorMidium=14,
         InferiorHeavy=18,
         }
}
