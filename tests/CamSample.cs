using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace AOIKernel.Tests
{
    /// <summary>
    /// Draws a small CAM folder: an 8 x 6 mm panel at 0.01 mm/px (one 800 x 600 tile) with 2 x 2 pieces of
    /// 3 x 2 mm (300 x 200 px) at (0.5,1), (4,1), (0.5,3.5), (4,3.5) mm. Each piece holds two 20 px lines
    /// across its whole width with a 60 px gap, a 60 x 30 pad and a disc (copper 255 on base 0). The piece
    /// outline is inset by 10 px, so the lines run on past it, and the piece mask marks one ignore area.
    /// </summary>
    public static class CamSample
    {
        internal static readonly Rectangle[] Lines = { new Rectangle(0, 20, 300, 20), new Rectangle(0, 100, 300, 20) };
        internal static readonly Rectangle Pad = new Rectangle(40, 150, 60, 30);
        internal static readonly Point DiscCentre = new Point(230, 165);
        internal const int DiscRadius = 15;
        internal static readonly Rectangle Ignore = new Rectangle(150, 150, 40, 30);
        internal static readonly Point[] PiecePositions = { new Point(50, 100), new Point(400, 100), new Point(50, 350), new Point(400, 350) };

        /// <summary>
        /// Writes the CAM folder &lt;folder&gt;\&lt;name&gt; (PanelMap.txt, PcsMap.txt, PcsMaskMap.txt, P1.png,
        /// PcsMask-M1.png and the preview &lt;name&gt;.png).
        /// </summary>
        public static void Write(string folder, string name)
        {
            string dir = folder + "\\" + name;
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + "\\PanelMap.txt", "[Info]\nResolution=0.01\nSubPanelNum=1\nSubPanelWidth=800\nSubPanelHeight=600\n"
                + "[SubPanelList]\nP1=0,0,800,600\n");
            File.WriteAllText(dir + "\\PcsMap.txt", "[Info]\nPieceNum=4\nPieceWidth=3\nPieceHeight=2\nPiecePolygonPointNum=4\n"
                + "[PiecePolygonPointList]\n0=0.1,0.1\n1=2.9,0.1\n2=2.9,1.9\n3=0.1,1.9\n"
                + "[PieceList]\n0=0.5,1\n1=4,1\n2=0.5,3.5\n3=4,3.5\n[PieceAngle]\n0=0\n1=0\n2=0\n3=0\n");
            File.WriteAllText(dir + "\\PcsMaskMap.txt", "[Info]\nSubPcsMaskNum=1\nSubPcsMaskWidth=300\nSubPcsMaskHeight=200\n"
                + "[SubPcsMaskList]\nM1=0,0,300,200\n");

            byte[] panel = new byte[800 * 600];
            byte[] mask = new byte[300 * 200];
            for (int y = 0; y < 200; y++)
            {
                for (int x = 0; x < 300; x++)
                {
                    foreach (Point p in PiecePositions)
                    {
                        panel[(p.Y + y) * 800 + p.X + x] = (byte)(IsCopper(x, y) ? 255 : 0);
                    }
                    mask[y * 300 + x] = (byte)(Ignore.Contains(x, y) ? 255 : 0);
                }
            }
            SavePng(dir + "\\P1.png", panel, 800, 600);
            SavePng(dir + "\\" + name + ".png", panel, 800, 600);
            SavePng(dir + "\\PcsMask-M1.png", mask, 300, 200);
        }

        /// <summary>
        /// Whether the piece pixel (x, y) is copper.
        /// </summary>
        internal static bool IsCopper(int x, int y)
        {
            int dx = x - DiscCentre.X, dy = y - DiscCentre.Y;
            return Lines[0].Contains(x, y) || Lines[1].Contains(x, y) || Pad.Contains(x, y) || dx * dx + dy * dy <= DiscRadius * DiscRadius;
        }

        private static void SavePng(string file, byte[] pixels, int width, int height)
        {
            using (Bitmap bmp = new Bitmap(width, height, PixelFormat.Format8bppIndexed))
            {
                ColorPalette pal = bmp.Palette;
                for (int i = 0; i < 256; i++) pal.Entries[i] = Color.FromArgb(i, i, i);
                bmp.Palette = pal;
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bmp.PixelFormat);
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(pixels, y * width, data.Scan0 + y * data.Stride, width);
                }
                bmp.UnlockBits(data);
                using (FileStream fs = File.Create(file))
                {
                    bmp.Save(fs, ImageFormat.Png);
                }
            }
        }
    }
}
