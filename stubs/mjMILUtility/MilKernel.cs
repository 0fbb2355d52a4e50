// Replacement of mjMILUtility's MilKernel, written for this project (the library is not to be had).
// There is no MIL to start or license: the licence check always fails.

namespace mjMILUtility
{
    public static class MilKernel
    {
        /// <summary>
        /// Nothing to start: the MIL object registry needs no setup.
        /// </summary>
        public static void Initial()
        {
        }

        /// <summary>
        /// The MIL licence query. No MIL licence exists here, so the answer is always no.
        /// </summary>
        public static bool ExamLicense()
        {
            return false;
        }

        public static void Release()
        {
        }
    }
}
