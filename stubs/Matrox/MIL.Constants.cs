// Replacement of Matrox MIL's constants, written for this project (MIL is not to be had).
// MIL 10 values where MIL has the name; names MIL lacks (marked "not in MIL") get distinct values.

namespace Matrox.MatroxImagingLibrary
{
    public static partial class MIL
    {
        // Handles and attributes
        public const long M_NULL = 0;
        public const long M_DEFAULT = 0x10000000;
        public const long M_DEFAULT_HOST = 0x7F000001;
        public const long M_IMAGE = 4;
        public const long M_PROC = 16;
        public const long M_HOST_ADDRESS = 65536;

        // Colours
        public const long M_COLOR_WHITE = 0x40FFFFFF;
        public const long M_COLOR_BLACK = 0x40000000;
        public const long M_RGB_FLAG = 0x40000000;

        /// <summary>
        /// An RGB colour value: the flag 0x40000000 with red in the low byte.
        /// </summary>
        public static long M_COLOR888(long red, long green, long blue)
        {
            return M_RGB_FLAG | ((blue & 0xFF) << 16) | ((green & 0xFF) << 8) | (red & 0xFF);
        }

        // Arithmetic
        public const long M_SUB = 1;
        public const long M_NOT = 20;
        public const long M_OR = 22;
        public const long M_AND = 23;
        public const long M_MULT = 256;
        public const long M_SATURATION = 0x2000;

        // Morphology and statistics
        public const long M_BINARY = 0x1000;
        public const long M_MIN = 0x2000000;
        public const long M_MAX = 0x4000000;
        public const long M_STAT_LIST = 0x1000;
        public const long M_STAT_SUM = 2508;
        public const long M_STAT_MEAN = 2509;

        // Binarize
        public const long M_GREATER = 5;
        public const long M_LESS = 6;
        public const long M_GREATER_OR_EQUAL = 7;
        public const long M_LESS_OR_EQUAL = 8;
        public const long M_BIMODAL = 64;
        public const long M_FIXED = 80;
        public const long M_COMPOSITE_MIN_FIXED = 0x7F000101;   // not in MIL: fixed, src > low

        // Result types
        public const long M_TYPE_MIL_INT32 = 0x3000000000L;
        public const long M_TYPE_MIL_DOUBLE = 0x5000000000L;
        public const long M_TYPE_MIL_INT = 0x8000000000L;

        // Drawing
        public const long M_POLYLINE = 32;
        public const long M_POLYGON = 64;
        public const long M_FILLED = 128;
        public const long M_DRAW_BLOBS = 0x400;
        public const long M_BOX_X = 0x7F000201;                 // not in MIL: draw offset X
        public const long M_BOX_Y = 0x7F000202;                 // not in MIL: draw offset Y
        public const long M_FILL = 0x7F000203;                  // not in MIL: MblobDraw fills the blob

        // Blob features
        public const long M_LABEL_VALUE = 1;
        public const long M_AREA = 2;
        public const long M_BOX_X_MIN = 6;
        public const long M_BOX_Y_MIN = 7;
        public const long M_BOX_X_MAX = 8;
        public const long M_BOX_Y_MAX = 9;
        public const long M_FERET_MIN_DIAMETER = 14;
        public const long M_COMPACTNESS = 25;
        public const long M_FERET_ELONGATION = 27;
        public const long M_CENTER_OF_GRAVITY_X = 34;
        public const long M_CENTER_OF_GRAVITY_Y = 35;
        public const long M_CHAINS = 209;
        public const long M_CENTER_OF_GRAVITY = 259;
        public const long M_CHAINS_RUNCODE = 0x7F000301;        // not in MIL: number of chain points
        public const long M_CHAINS_X = 0x7F000302;              // not in MIL
        public const long M_CHAINS_Y = 0x7F000303;              // not in MIL
        public const long M_CHAINS_TYPE = 0x7F000304;           // not in MIL: 0 outer, 1..k holes

        // Pattern matching
        public const long M_NORMALIZED = 2;
        public const long M_FAST_FIND = 34;
        public const long M_MIN_SPACING_X = 35;
        public const long M_MIN_SPACING_Y = 36;
        public const long M_SEARCH_ANGLE_MODE = 128;
        public const long M_SEARCH_ANGLE_DELTA_NEG = 512;
        public const long M_SEARCH_ANGLE_DELTA_POS = 1024;
        public const long M_ENABLE = -9997;
        public const long M_ALL = 0x40000000;
        public const long M_NUMBER = 1009;
        public const long M_SCORE = 0x1400;
        public const long M_POSITION_X = 0x3400;
        public const long M_POSITION_Y = 0x4400;

        // Files
        public const long M_MIL = 1;
        public const long M_LOAD = 1;
        public const long M_BMP = 64;
        public const long M_TIFF = 4096;

        // Flip
        public const long M_FLIP_VERTICAL = 1;
    }
}
