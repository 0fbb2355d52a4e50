/*
 * Static helpers for a Matrox Imaging Library inspection pipeline. They convert pixel measures to
 * micrometres using shared resolution fields, load and copy bitmaps, save and load MIL buffers,
 * run blob analysis, locate repeated pieces by pattern matching, fill polygons, take masked
 * statistics and search for edges along a sampled line. DoMilBlob stitches BitmapData tiles into
 * one 8-bit MIL buffer, binarizes it and hands it to DoBlob; DoBlob can call GetImageMaskMinMax
 * for a per-blob grey-level check. FindEdgeByMaxDiff, FindEdgeByIntensity, FindContentCount and
 * GetImageProfile all sample a line through QuerySubPixelValue. MIL objects allocated inside a
 * method are freed before it returns, apart from the buffers the Load methods hand back through
 * ref.
 */
using Matrox.MatroxImagingLibrary;
using mjMILUtility;
using mjUtility.GEO;
using mjUtility.LOG;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime;

namespace AOIKernel
{
    /// <summary>
    /// ResolutionXMM and ResolutionYMM are static state shared by every caller and start at 0.
    /// Until they are set, the forward conversions return 0 and the inverse conversions divide by
    /// zero, which in double arithmetic gives infinity or NaN rather than an exception. Both hold
    /// millimetres per pixel, because the conversions multiply by 1000 to reach micrometres. Length
    /// conversions use only the X value, so they assume the X and Y resolutions are equal.
    /// </summary>
    public static class aoiProcess
    {
        //解析度
        public static double ResolutionXMM;
        /// <summary>
        /// Pixel size along Y in millimetres. Only the two area conversions read it.
        /// </summary>
        public static double ResolutionYMM;

        /// <summary>
        /// Pixels times millimetres per pixel times 1000 gives micrometres, rounded to a whole
        /// number with halves going away from zero. For example, with ResolutionXMM 0.005, 37 px
        /// gives 185 µm, and 37.5 px gives 187.5, which rounds to 188.
        /// </summary>
        public static double pixel_to_um_length(double src_value)
        {
            return Math.Round(src_value * ResolutionXMM * 1000, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Exact inverse of the length conversion, with no rounding, so the result can be a
        /// fractional pixel count. For example, 185 µm at 0.005 mm/px gives 37 px.
        /// </summary>
        public static double pixel_to_um_length_inv(double src_value)
        {
            return src_value / ResolutionXMM / 1000;
        }

        /// <summary>
        /// Each pixel covers ResolutionXMM × ResolutionYMM mm², and the factor 1000 × 1000 turns
        /// that into µm². For example, at 0.005 mm in both directions one pixel is 25 µm², so 40 px
        /// gives 1000 µm². The result is rounded like the length conversion.
        /// </summary>
        public static double pixel_to_um_area(double src_value)
        {
            return Math.Round(src_value * ResolutionXMM * ResolutionYMM * (1000 * 1000), MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Inverse of the area conversion, without rounding.
        /// </summary>
        public static double pixel_to_um_area_inv(double src_value)
        {
            return src_value / ResolutionXMM / ResolutionYMM / (1000 * 1000);
        }

        /// <summary>
        /// A ratio is scaled to a whole percentage, with halves rounded away from zero. For
        /// example, 0.125 becomes 12.5, which rounds to 13.
        /// </summary>
        public static double ratio_to_percentage(double src_value)
        {
            return Math.Round(src_value * 100, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Divides by 100 without rounding, so a rounded percentage does not give back the original
        /// ratio exactly.
        /// </summary>
        public static double ratio_to_percentage_inv(double src_value)
        {
            return src_value / 100;
        }

        /// <summary>
        /// 將Bitmap轉換成UBitmap(為了將Bitmap不鎖定檔案)
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static Bitmap LoadImage(string file)
        {
            // Returns null for a missing file, and also when the file cannot be opened or decoded,
            // because the catch leaves uimg null.
            if (!File.Exists(file))
                return null;

            // GDI+ needs the stream behind a stream-built Bitmap to stay open for the bitmap's
            // whole life. That is why the code works on a copy rather than on img itself.
            Bitmap img = null;
            Bitmap uimg = null;
            FileStream fs = null;
            try
            {
                fs = File.Open(file, FileMode.Open, FileAccess.Read);
                img = new Bitmap(fs);
                // The bitmap read from the stream is copied while the stream is still open, and
                // then disposed, so the returned image no longer depends on the stream or the file.
                uimg = CopyImage(img); // 深度複製
                img.Dispose(); // 釋放引用
            }
            catch { }
            finally
            {
                // The stream is closed on success and on failure alike. Because the pixels were
                // already copied, the file is no longer held open once the method returns.
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose(); // 釋放檔案
                }
            }
            return uimg;
        }

        /// <summary>
        /// 深度複製點陣圖(不複製Palette)
        /// </summary>
        /// <param name="src_img"></param>
        /// <returns></returns>
        public static Bitmap CopyImage(Bitmap src_img)
        {
            // The clone has the same size and pixel format as the source, so each row has the same
            // byte layout and can be copied as raw bytes.
            Bitmap clone = new Bitmap(src_img.Width, src_img.Height, src_img.PixelFormat);

            // A new 8bpp indexed bitmap gets its own palette. That palette is replaced with a
            // 256-step grey ramp, where entry i is (i, i, i), so the copied bytes read as grey
            // levels whatever palette the source carried.
            if (clone.PixelFormat == PixelFormat.Format8bppIndexed)
            {
                ColorPalette p = clone.Palette;
                // The loop writes 256 entries, which is the palette size of an 8bpp indexed
                // bitmap.
                for (int i = 0; i < 256; i++)
                {
                    p.Entries[i] = Color.FromArgb(i, i, i);
                }
                clone.Palette = p;
            }

            // Both bitmaps are locked in their own pixel format: the source read-only, the clone
            // for writing. Scan0 and Stride then give direct access to their rows.
            BitmapData bmpData1 = src_img.LockBits(new Rectangle(0, 0, src_img.Width, src_img.Height), ImageLockMode.ReadOnly, src_img.PixelFormat);
            BitmapData bmpData2 = clone.LockBits(new Rectangle(0, 0, clone.Width, clone.Height), ImageLockMode.ReadWrite, clone.PixelFormat);

            // Putting intensity values to the bitmap
            for (int y = 0; y < clone.Height; y++)
            {
                // Each row goes through a managed buffer because Marshal.Copy has no
                // pointer-to-pointer overload. The buffer is one destination stride long, which
                // includes any row padding.
                byte[] temp = new byte[bmpData2.Stride];
                IntPtr ptr1 = IntPtr.Add(bmpData1.Scan0, y * bmpData1.Stride);
                IntPtr ptr2 = IntPtr.Add(bmpData2.Scan0, y * bmpData2.Stride);
                System.Runtime.InteropServices.Marshal.Copy(ptr1, temp, 0, temp.Length);
                System.Runtime.InteropServices.Marshal.Copy(temp, 0, ptr2, temp.Length);
            }

            // Both locks must be released before either bitmap is used or disposed by the caller.
            src_img.UnlockBits(bmpData1);
            clone.UnlockBits(bmpData2);

            return clone;
        }

        /// <summary>
        /// 取得旋轉操作類型
        /// </summary>
        /// <param name="angle"></param>
        /// <returns></returns>
        public static RotateFlipType GetRotateFlipType(int angle)
        {
            // Only exactly 90, 180 and 270 map to rotations. Any other value, such as 0, -90 or
            // 450, gives no rotation and no flip.
            RotateFlipType type = RotateFlipType.RotateNoneFlipNone;
            if (angle == 90)
            {
                type = RotateFlipType.Rotate90FlipNone;
            }
            else if (angle == 180)
            {
                type = RotateFlipType.Rotate180FlipNone;
            }
            else if (angle == 270)
            {
                type = RotateFlipType.Rotate270FlipNone;
            }
            return type;
        }

        public static void SaveMILImage1(MIL_ID mil_img1, string file)
        {
            // The exported BMP holds the bitwise NOT of the source, not the source itself. The NOT
            // goes into a temporary buffer of the same size, which is freed once it is written to
            // file.
            MIL_ID mil_img8 = MilBuffer.AllocImage1(MilBuffer.GetImageSize(mil_img1));
            MIL.MimArith(mil_img1, MIL.M_NULL, mil_img8, MIL.M_NOT);
            MIL.MbufExport(file, MIL.M_BMP, mil_img8);
            MIL.MbufFree(mil_img8);
        }

        public static void LoadMILImage1(ref MIL_ID mil_img1, string file)
        {
            // The first attempt sizes a buffer from the file and imports it in MIL's own format.
            // If that attempt throws, is_ok records the failure and the file is decoded through
            // LoadImage instead.
            bool is_ok = true;
            try
            {
                mil_img1 = MilBuffer.AllocImage1(MilBuffer.GetImageFileSize(file));
                MIL.MbufImport(file, MIL.M_MIL, MIL.M_LOAD, MIL.M_DEFAULT_HOST, ref mil_img1);
            }
            catch
            {
                is_ok = false;
            }
            if (!is_ok)
            {
                // The buffer from the failed attempt is released before mil_img1 is replaced with
                // one built from the decoded bitmap. The bitmap is disposed once its pixels are in
                // the MIL buffer.
                MIL.MbufFree(mil_img1);
                Bitmap bmp_img = LoadImage(file);
                mil_img1 = MilBuffer.AllocImage1FromeBitmap(bmp_img);
                bmp_img.Dispose();
            }
        }

        public static void SaveMILImage8(MIL_ID mil_img8, string file)
        {
            // MbufSave writes MIL's own format, which LoadMILImage8 reads back with MbufLoad.
            MIL.MbufSave(file, mil_img8);
        }

        public static void LoadMILImage8(ref MIL_ID mil_img8, string file)
        {
            // The buffer is sized from the file before loading. The new buffer is returned through
            // ref and is the caller's to free.
            mil_img8 = MilBuffer.AllocImage8(MilBuffer.GetImageFileSize(file));
            MIL.MbufLoad(file, mil_img8);
        }

        /// <summary>
        /// 將影像複製至指定影像上指定位置
        /// </summary>
        /// <param name="src_image_width"></param>
        /// <param name="src_image_height"></param>
        /// <param name="src_image_pitch"></param>
        /// <param name="src_image_ptr"></param>
        /// <param name="tar_bmp_data"></param>
        /// <param name="tar_x"></param>
        /// <param name="tar_y"></param>
        /// <returns></returns>
        public static void CopyImage(int src_image_width, int src_image_height, int src_image_pitch, IntPtr src_image_ptr, BitmapData tar_bmp_data, int tar_x, int tar_y)
        {
            // Copies src_image_height rows of src_image_width bytes each into the target at
            // (tar_x, tar_y). Source rows lie src_image_pitch bytes apart, and widths count bytes,
            // so the images are taken as one byte per pixel. No bounds are checked, so the block
            // must fit inside the target.
            for (int y = 0; y < src_image_height; y++)
            {
                // Marshal.Copy cannot copy pointer to pointer, so each row passes through a
                // managed array sized to the copied width.
                byte[] temp = new byte[src_image_width];
                IntPtr ptr1 = IntPtr.Add(src_image_ptr, y * src_image_pitch);
                System.Runtime.InteropServices.Marshal.Copy(ptr1, temp, 0, temp.Length);
                // Target row y starts at (tar_y + y) strides down plus tar_x bytes across. For
                // example, with tar_x 10, tar_y 5 and stride 1024, row 0 is written at offset 5 ×
                // 1024 + 10 = 5130.
                IntPtr ptr2 = IntPtr.Add(tar_bmp_data.Scan0, (tar_y + y) * tar_bmp_data.Stride + tar_x);
                System.Runtime.InteropServices.Marshal.Copy(temp, 0, ptr2, temp.Length);
            }
        }

        /// <summary>
        /// 將影像複製至指定影像上指定位置
        /// </summary>
        /// <param name="src_image_width"></param>
        /// <param name="src_image_height"></param>
        /// <param name="src_image_pitch"></param>
        /// <param name="src_image_ptr"></param>
        /// <param name="tar_bmp_data"></param>
        /// <param name="tar_x"></param>
        /// <param name="tar_y"></param>
        /// <returns></returns>
        public static void CopyImage(int src_image_width, int src_image_height, int src_image_pitch, IntPtr src_image_ptr, MilImageData tar_bmp_data, int tar_x, int tar_y)
        {
            // Same row-by-row copy as the BitmapData overload, but the target's Scan0 and Stride
            // come from a MilImageData wrapper around a MIL buffer. DoMilBlob uses it with a child
            // buffer so that offset (0, 0) lands inside a larger image.
            for (int y = 0; y < src_image_height; y++)
            {
                byte[] temp = new byte[src_image_width];
                IntPtr ptr1 = IntPtr.Add(src_image_ptr, y * src_image_pitch);
                System.Runtime.InteropServices.Marshal.Copy(ptr1, temp, 0, temp.Length);
                IntPtr ptr2 = IntPtr.Add(tar_bmp_data.Scan0, (tar_y + y) * tar_bmp_data.Stride + tar_x);
                System.Runtime.InteropServices.Marshal.Copy(temp, 0, ptr2, temp.Length);
            }
        }

        /// <summary>
        /// 對ch=1影像做blob分析
        /// </summary>
        /// <param name="mil_blob_img1"></param>
        /// <param name="do_chain"></param>
        /// <param name="mil_test_img"></param>
        /// <returns></returns>
        public static List<aoiBlobItem> DoBlob(MIL_ID mil_blob_img1, bool do_chain, MIL_ID mil_test_img)
        {
            // Builds one aoiBlobItem per blob found in the binary image. The steps are: select the
            // features, calculate, read every feature as parallel arrays, then fill the items.
            // When a test image is given, each blob's grey-value spread is also checked there.
            List<aoiBlobItem> res_blobs = new List<aoiBlobItem>();

            //建立舖底圖層
            MIL_ID mil_gra = MIL.M_NULL;
            // The graphics context is needed only to draw single blobs during the multi-value
            // check, but it is allocated and freed on every call.
            MIL.MgraAlloc(MIL.M_DEFAULT_HOST, ref mil_gra);

            //建立計算特徵群組
            MIL_ID mil_feature_list = MIL.M_NULL;
            MIL.MblobAllocFeatureList(MIL.M_DEFAULT_HOST, ref mil_feature_list);
            MIL.MblobSelectFeature(mil_feature_list, MIL.M_AREA); // 總面積
            MIL.MblobSelectFeature(mil_feature_list, MIL.M_CENTER_OF_GRAVITY); // 中心點
            MIL.MblobSelectFeature(mil_feature_list, MIL.M_COMPACTNESS); // 外觀無規則程度
            MIL.MblobSelectFeature(mil_feature_list, MIL.M_FERET_MIN_DIAMETER); // 最小外徑
            MIL.MblobSelectFeature(mil_feature_list, MIL.M_FERET_ELONGATION); // 遞延
            MIL.MblobSelectFeature(mil_feature_list, MIL.M_BOX_X_MIN); // 外徑左邊
            MIL.MblobSelectFeature(mil_feature_list, MIL.M_BOX_Y_MIN); // 外徑上邊
            // Chain data is requested only when contours are wanted, since it is the only feature
            // used for Contours.
            if (do_chain)
            {
                MIL.MblobSelectFeature(mil_feature_list, MIL.M_CHAINS); // 邊緣像素
            }

            //計算
            MIL_ID mil_blob_result = MIL.M_NULL;
            MIL.MblobAllocResult(MIL.M_DEFAULT_HOST, ref mil_blob_result);
            // No grey-level image is passed, so every selected feature is computed from the binary
            // shape alone.
            MIL.MblobCalculate(mil_blob_img1, MIL.M_NULL, mil_feature_list, mil_blob_result);

            //取得結果
            int blob_num = MilBlob.GetBlobCount(mil_blob_result);
            // Each result array is filled in the same blob order, so index i in every array
            // describes the same blob. The label values are kept because single-blob queries and
            // drawing address a blob by label, not by index.
            MIL_INT[] blob_IDs = new MIL_INT[blob_num];
            MIL.MblobGetResult(mil_blob_result, MIL.M_LABEL_VALUE, blob_IDs);
            float[] center_of_gravitys_x = new float[blob_num];
            float[] center_of_gravitys_y = new float[blob_num];
            MIL.MblobGetResult(mil_blob_result, MIL.M_CENTER_OF_GRAVITY_X, center_of_gravitys_x);
            MIL.MblobGetResult(mil_blob_result, MIL.M_CENTER_OF_GRAVITY_Y, center_of_gravitys_y);
            double[] areas = new double[blob_num];
            MIL.MblobGetResult(mil_blob_result, MIL.M_AREA, areas);
            double[] compactnesses = new double[blob_num];
            MIL.MblobGetResult(mil_blob_result, MIL.M_COMPACTNESS, compactnesses);
            double[] feret_min_diameters = new double[blob_num];
            MIL.MblobGetResult(mil_blob_result, MIL.M_FERET_MIN_DIAMETER, feret_min_diameters);
            double[] feret_elongations = new double[blob_num];
            MIL.MblobGetResult(mil_blob_result, MIL.M_FERET_ELONGATION, feret_elongations);
            int[] left_sides = new int[blob_num];
            int[] upper_sides = new int[blob_num];
            int[] right_sides = new int[blob_num];
            int[] lower_sides = new int[blob_num];
            MIL.MblobGetResult(mil_blob_result, MIL.M_BOX_X_MIN, left_sides);
            MIL.MblobGetResult(mil_blob_result, MIL.M_BOX_Y_MIN, upper_sides);
            MIL.MblobGetResult(mil_blob_result, MIL.M_BOX_X_MAX, right_sides);
            MIL.MblobGetResult(mil_blob_result, MIL.M_BOX_Y_MAX, lower_sides);

            for (int i = 0; i < blob_num; i++)
            {
                aoiBlobItem item = new aoiBlobItem();
                // blob_id is the blob's label, used with MblobGetResultSingle and MblobDraw; i is
                // only the position in the result arrays.
                int blob_id = (int)blob_IDs[i];
                if (do_chain)
                {
                    int total_pt_num = 0;
                    // The first single-blob query returns how many chain points the blob has, and
                    // that count sizes the coordinate and type arrays read next.
                    MIL.MblobGetResultSingle(mil_blob_result, blob_id, MIL.M_CHAINS_RUNCODE, ref total_pt_num);
                    double[] xs = new double[total_pt_num];
                    double[] ys = new double[total_pt_num];
                    double[] ts = new double[total_pt_num];
                    MIL.MblobGetResultSingle(mil_blob_result, blob_id, MIL.M_CHAINS_X, xs);
                    MIL.MblobGetResultSingle(mil_blob_result, blob_id, MIL.M_CHAINS_Y, ys);
                    MIL.MblobGetResultSingle(mil_blob_result, blob_id, MIL.M_CHAINS_TYPE, ts);
                    // The chain coordinates and their types are split into separate contours by
                    // BlobSpliteChainCodesF.
                    item.Contours = MilBlob.BlobSpliteChainCodesF(xs, ys, ts);
                }
                // The box maximums are inclusive pixel positions, so 1 is added to make Right and
                // Bottom exclusive. For example, a blob spanning x 10 to 14 gets X 10 and Width 5.
                item.BoundingBox = Rectangle.FromLTRB(left_sides[i], upper_sides[i], right_sides[i] + 1, lower_sides[i] + 1);
                item.Area = areas[i];
                item.Compactness = compactnesses[i];
                item.Breadth = feret_min_diameters[i];
                item.Elongation = feret_elongations[i];
                item.Centroid = new PointF(center_of_gravitys_x[i], center_of_gravitys_y[i]);
                // The grey-level check runs only when a test image is passed. Otherwise
                // IsMultiValue keeps its default.
                if (mil_test_img != MIL.M_NULL)
                {
                    //判斷是否有多種灰度
                    Rectangle roi_t = item.BoundingBox;
                    //在檢測區域上依當前對象繪上1
                    MIL_ID mil_t1 = MilBuffer.AllocImage1(roi_t.Size);
                    //將被檢測區域切成2灰度，當前對象區為0，其他區為1
                    MIL_ID mil_t2 = MilBuffer.AllocImage1(roi_t.Size);

                    // The graphics context gets the box origin and colour 1 before the blob is
                    // filled into mil_t1, which is only as large as the box.
                    MIL.MgraControl(mil_gra, MIL.M_BOX_X, roi_t.X);
                    MIL.MgraControl(mil_gra, MIL.M_BOX_Y, roi_t.Y);
                    MIL.MgraColor(mil_gra, 1);
                    MIL.MblobDraw(mil_gra, mil_blob_result, mil_t1, MIL.M_FILL, blob_id, MIL.M_DRAW_BLOBS);

                    // mil_tar_img is a child view of the test image covering the same box, so
                    // statistics on it read the test image's own pixels.
                    MIL_ID mil_tar_img = MilBuffer.AttachROI(mil_test_img, roi_t);
                    MIL.MimBinarize(mil_tar_img, mil_t2, MIL.M_COMPOSITE_MIN_FIXED, 85, MIL.M_NULL);
                    // Multiplying the two binary images leaves 1 only where the pixel is inside
                    // the blob and was also set to 1 by the binarization. The result is the mask
                    // for the statistics.
                    MIL.MimArith(mil_t1, mil_t2, mil_t1, MIL.M_MULT); // 合成

                    double mask_min = 0;
                    double mask_max = 0;
                    // The minimum and maximum test-image grey values are taken under the combined
                    // mask.
                    GetImageMaskMinMax(mil_tar_img, mil_t1, out mask_min, out mask_max);
                    // Any spread of one grey level or more counts as multi-valued. For example,
                    // min 120 and max 120 gives false, while 120 and 121 gives true.
                    item.IsMultiValue = (mask_max - mask_min) >= 1;

                    // Freeing the child view releases only the view, not the test image behind it.
                    MIL.MbufFree(mil_tar_img);
                    MIL.MbufFree(mil_t1);
                    MIL.MbufFree(mil_t2);
                }
                res_blobs.Add(item);
            }

            //mil釋放
            MIL.MblobFree(mil_blob_result);
            MIL.MblobFree(mil_feature_list);
            MIL.MgraFree(mil_gra);
            return res_blobs;
        }

        /// <summary>
        /// 對ch=1影像做blob分析
        /// </summary>
        /// <param name="mil_blob_img1"></param>
        /// <param name="do_chain"></param>
        /// <returns></returns>
        public static List<aoiBlobItem> DoBlob(MIL_ID mil_blob_img1, bool do_chain)
        {
            // Runs the same analysis without the grey-level check, so IsMultiValue stays at its
            // default on every item.
            return DoBlob(mil_blob_img1, do_chain, MIL.M_NULL);
        }

        /// <summary>
        /// 二值化資料，並進行blob分析
        /// </summary>
        /// <param name="img_datas"></param>
        /// <param name="x_num"></param>
        /// <param name="y_num"></param>
        /// <param name="overlap_x"></param>
        /// <param name="region_size"></param>
        /// <param name="is_blob_light"></param>
        /// <param name="img_thd"></param>
        /// <param name="area_thd"></param>
        /// <returns></returns>
        public static List<aoiBlobItem> DoMilBlob(BitmapData[,] img_datas, int x_num, int y_num, int overlap_x, Size region_size, bool is_blob_light, int img_thd, int area_thd)
        {
            //分配內存
            MIL_ID mil_img8 = MilBuffer.AllocImage8(region_size);
            // The 8-bit mosaic and its binary mask share region_size, and blob_region covers that
            // whole area from the origin.
            MIL_ID mil_img1 = MilBuffer.AllocImage1(region_size);
            Rectangle blob_region = new Rectangle(new Point(0, 0), region_size);

            //複製影像至指定位置
            x_num = Math.Min(x_num, img_datas.GetLength(0));
            // The counts are clamped to the array's dimensions, so counts larger than the array
            // simply use every tile. The first index is the column and the second is the row.
            y_num = Math.Min(y_num, img_datas.GetLength(1));
            for (int j = 0; j < x_num; j++)
            {
                for (int i = 0; i < y_num; i++)
                {
                    BitmapData data = img_datas[j, i];
                    // Tile j is placed in column j, shifted left by overlap_x per column, and tile
                    // i in row i, with no vertical overlap. In overlapped columns, the tile copied
                    // later overwrites the earlier one. For example, 1000-wide tiles with overlap
                    // 50 start at x = 0, 950 and 1900. A tile reaching past region_size is cut to
                    // the part inside it.
                    Rectangle img_region = new Rectangle(j * data.Width - j * overlap_x, i * data.Height, data.Width, data.Height);
                    // Tiles that lie wholly outside the mosaic are skipped.
                    if (blob_region.IntersectsWith(img_region))
                    {
                        // Intersect trims the tile rectangle to the mosaic, so only the part
                        // inside region_size is copied. Source rows are still read from the tile's
                        // own Scan0 and Stride.
                        img_region.Intersect(blob_region);
                        // The child view starts at the tile's place in the mosaic, so copying to
                        // (0, 0) of the view writes the tile into the right spot of mil_img8. Only
                        // the view is freed afterwards.
                        MIL_ID mil_temp_img8 = MilBuffer.AttachROI(mil_img8, img_region);
                        MilImageData temp_img_data = new MilImageData(mil_temp_img8);
                        // The copy writes img_region.Width bytes per row, so the source tiles are
                        // expected to hold one byte per pixel.
                        CopyImage(img_region.Width, img_region.Height, data.Stride, data.Scan0, temp_img_data, 0, 0);
                        MIL.MbufFree(mil_temp_img8);
                    }
                }
            }

            //二值化影像，製作mask影像
            int is_blob_light_i = is_blob_light ? (int)MIL.M_GREATER_OR_EQUAL : (int)MIL.M_LESS_OR_EQUAL;
            // With is_blob_light, pixels at or above img_thd become foreground; otherwise pixels
            // at or below it do. For example, with a threshold of 128 and light blobs, grey levels
            // 128 to 255 become foreground.
            MIL.MimBinarize(mil_img8, mil_img1, MIL.M_FIXED + is_blob_light_i, img_thd, MIL.M_NULL);
            //進行blob分析
            List<aoiBlobItem> blob_items = new List<aoiBlobItem>();
            // Contours are not requested and no test image is given, so only the basic shape
            // features are computed.
            var blob_res = DoBlob(mil_img1, false);
            foreach (var blob_res_item in blob_res)
            {
                // Blobs whose pixel area is below area_thd are dropped. An area_thd of 0 keeps
                // every blob.
                if (blob_res_item.Area < area_thd)
                {
                    continue;
                }
                // Only the centroid, area, compactness, breadth and bounding box are carried over.
                // Elongation, contours and IsMultiValue stay at their defaults in the returned
                // items.
                aoiBlobItem extracted_item = new aoiBlobItem();
                extracted_item.Centroid = blob_res_item.Centroid;
                extracted_item.Area = blob_res_item.Area;
                extracted_item.Compactness = blob_res_item.Compactness;
                extracted_item.Breadth = blob_res_item.Breadth;
                extracted_item.BoundingBox = blob_res_item.BoundingBox;
                blob_items.Add(extracted_item);
            }

            //mil釋放
            MIL.MbufFree(mil_img1);
            MIL.MbufFree(mil_img8);
            return blob_items;
        }

        /// <summary>
        /// 自動二值化 otsu
        /// </summary>
        /// <param name="mil_img8"></param>
        /// <returns></returns>
        public static int DoMilAutoBinarize(MIL_ID mil_img8)
        {
            // With M_BIMODAL and no destination buffer, MimBinarize only computes the threshold
            // that splits the histogram into two classes and returns it, leaving every image
            // untouched. The value is truncated to int.
            return (int)MIL.MimBinarize(mil_img8, MIL.M_NULL, MIL.M_BIMODAL, MIL.M_NULL, MIL.M_NULL);
        }

        /// <summary>
        /// 取得指定點影像值
        /// </summary>
        /// <param name="mil_mask_img1"></param>
        /// <param name="check_point"></param>
        /// <returns></returns>
        public static int GetImage1Value(MIL_ID mil_mask_img1, Point check_point)
        {
            // Points outside the image return -1 without touching the buffer. A point inside is
            // read as a single pixel with MbufGet2d into a one-element int array.
            Rectangle region = new Rectangle(new Point(0, 0), MilBuffer.GetImageSize(mil_mask_img1));
            if (!region.Contains(check_point))
                return -1;

            int[] values = new int[1];
            MIL.MbufGet2d(mil_mask_img1, check_point.X, check_point.Y, 1, 1, values);
            return values[0];
        }

        /// <summary>
        /// 取得指定點影像值
        /// </summary>
        /// <param name="mil_mask_img8"></param>
        /// <param name="check_point"></param>
        /// <returns></returns>
        public static int GetImage8Value(MIL_ID mil_mask_img8, Point check_point)
        {
            // Same bounds rule and single-pixel read as GetImage1Value, applied to an 8-bit
            // buffer.
            Rectangle region = new Rectangle(new Point(0, 0), MilBuffer.GetImageSize(mil_mask_img8));
            if (!region.Contains(check_point))
                return -1;

            int[] values = new int[1];
            MIL.MbufGet2d(mil_mask_img8, check_point.X, check_point.Y, 1, 1, values);
            return values[0];
        }

        /// <summary>
        /// 影像分佈圖學習(基準pcs，指定學習區域)
        /// </summary>
        /// <param name="mil_img8"></param>
        /// <param name="base_pcs_roi"></param>
        /// <param name="pattern_roi"></param>
        /// <returns></returns>
        public static List<Point> LearnPieceDistribute(MIL_ID mil_img8, Rectangle base_pcs_roi, Rectangle pattern_roi)
        {
            // A model is cut from pattern_roi in the same image, and every match in the whole
            // image is searched for with angle search enabled. Each match is turned into the
            // top-left corner that base_pcs_roi would have at that place.
            List<Point> res = new List<Point>();

            //計算img8範圍
            Size img8_size = MilBuffer.GetImageSize(mil_img8);

            //alloc找圖模板
            MIL_ID mil_pat = MIL.M_NULL;
            // Normalized correlation is used, and the model is taken directly from the image being
            // searched.
            MIL.MpatAllocModel(MIL.M_DEFAULT_HOST, mil_img8,
                pattern_roi.X, pattern_roi.Y, pattern_roi.Width, pattern_roi.Height,
                MIL.M_NORMALIZED, ref mil_pat);

            //設定找圖參數
            MIL.MpatSetAcceptance(mil_pat, 70);
            // Every match above the acceptance level is returned, not just the best one, and the
            // model is preprocessed against the same image before the search.
            MIL.MpatSetCertainty(mil_pat, 80);
            MIL.MpatSetNumber(mil_pat, MIL.M_ALL); // 全部
            MIL.MpatSetSearchParameter(mil_pat, MIL.M_SEARCH_ANGLE_MODE, MIL.M_ENABLE);
            MIL.MpatSetSearchParameter(mil_pat, MIL.M_SEARCH_ANGLE_DELTA_NEG, 100);
            MIL.MpatSetSearchParameter(mil_pat, MIL.M_SEARCH_ANGLE_DELTA_POS, 100);
            MIL.MpatPreprocModel(mil_img8, mil_pat, MIL.M_DEFAULT);

            //設定找圖結果
            MIL_ID mil_pat_res = MIL.M_NULL;
            MIL.MpatAllocResult(MIL.M_DEFAULT_HOST, MIL.M_DEFAULT, ref mil_pat_res);

            //設定找圖範圍
            MIL.MpatSetPosition(mil_pat, 0, 0, img8_size.Width, img8_size.Height);
            // The search position is set to the full image, so matches anywhere in mil_img8 are
            // found.
            MIL.MpatFindModel(mil_img8, mil_pat, mil_pat_res);

            //取得結果
            int res_num = (int)MIL.MpatGetNumber(mil_pat_res, MIL.M_NULL);
            // When nothing matches, the lists are not read and an empty list is returned after the
            // model and result are freed.
            if (res_num > 0)
            {
                double[] match_x_s = new double[res_num];
                double[] match_y_s = new double[res_num];
                double[] score_s = new double[res_num];
                MIL.MpatGetResult(mil_pat_res, MIL.M_POSITION_X, match_x_s);
                MIL.MpatGetResult(mil_pat_res, MIL.M_POSITION_Y, match_y_s);
                MIL.MpatGetResult(mil_pat_res, MIL.M_SCORE, score_s);
                for (int i = 0; i < res_num; i++)
                {
                    // Matches scoring below 60 are dropped here, separately from the acceptance
                    // level set on the model.
                    if (score_s[i] < 60)
                    {
                        continue;
                    }
                    // The match position is treated as the model centre, so half the pattern size
                    // is subtracted to get its top-left corner. The shift of that corner from
                    // pattern_roi is then applied to base_pcs_roi. For example, base (100, 200),
                    // pattern (150, 260, 40 × 20) and match (1150.6, 270) give (100 − 150 + 1150 −
                    // 20, 200 − 260 + 270 − 10) = (1080, 200). The cast drops the fraction, and
                    // any match angle is not used.
                    Point new_pt = base_pcs_roi.Location;
                    new_pt.X = new_pt.X - pattern_roi.X + (int)match_x_s[i] - pattern_roi.Width / 2;
                    new_pt.Y = new_pt.Y - pattern_roi.Y + (int)match_y_s[i] - pattern_roi.Height / 2;
                    res.Add(new_pt);
                }
            }

            //mil釋放
            MIL.MpatFree(mil_pat_res);
            MIL.MpatFree(mil_pat);

            return res;
        }

        /// <summary>
        /// 指定影像上繪出背景，熱區由二維點集合
        /// </summary>
        /// <param name="mil_img"></param>
        /// <param name="contours"></param>
        /// <param name="f_c"></param>
        /// <param name="b_c"></param>
        public static void FillPolygon(MIL_ID mil_img, Point[][] contours, double f_c, double b_c)
        {
            // Contours are filled in order, the first with f_c and every later one with b_c, so
            // later contours paint over earlier ones, for example to cut holes. Contours with
            // fewer than 3 points are skipped. The colour is chosen by index, so if contour 0 is
            // skipped no contour gets f_c.
            MIL_ID mil_gra_id = MIL.M_NULL;
            MIL.MgraAlloc(MIL.M_DEFAULT_HOST, ref mil_gra_id);
            for (int i = 0; i < contours.Length; i++)
            {
                if (contours[i].Length < 3)
                {
                    continue;
                }
                double c = 0;
                if (i == 0)
                {
                    c = f_c;
                }
                else
                {
                    c = b_c;
                }
                MIL.MgraColor(mil_gra_id, c);

                int total_pt_num = contours[i].Length;
                double[] xs = new double[total_pt_num];
                double[] ys = new double[total_pt_num];
                for (int j = 0; j < total_pt_num; j++)
                {
                    xs[j] = contours[i][j].X;
                    ys[j] = contours[i][j].Y;
                }
                // Passing M_POLYGON with M_FILLED draws the points as one closed polygon and fills
                // its inside with the current colour.
                MIL.MgraLines(mil_gra_id, mil_img, total_pt_num, xs, ys, MIL.M_NULL, MIL.M_NULL, MIL.M_POLYGON + MIL.M_FILLED);
            }
            MIL.MgraFree(mil_gra_id);
        }

        /// <summary>
        /// 指定影像上繪出背景，熱區由二維點集合
        /// </summary>
        /// <param name="mil_img"></param>
        /// <param name="contours"></param>
        /// <param name="is_white"></param>
        public static void FillPolygon(MIL_ID mil_img, Point[][] contours, bool is_white)
        {
            // Works like the colour overload, but the first contour is white and the later ones
            // black when is_white is set, and the reverse otherwise.
            MIL_ID mil_gra_id = MIL.M_NULL;
            MIL.MgraAlloc(MIL.M_DEFAULT_HOST, ref mil_gra_id);
            for (int i = 0; i < contours.Length; i++)
            {
                if (contours[i].Length < 3)
                {
                    continue;
                }
                double c = 0;
                if (i == 0)
                {
                    c = is_white ? MIL.M_COLOR_WHITE : MIL.M_COLOR_BLACK;
                }
                else
                {
                    c = is_white ? MIL.M_COLOR_BLACK : MIL.M_COLOR_WHITE;
                }
                MIL.MgraColor(mil_gra_id, c);

                int total_pt_num = contours[i].Length;
                double[] xs = new double[total_pt_num];
                double[] ys = new double[total_pt_num];
                for (int j = 0; j < total_pt_num; j++)
                {
                    xs[j] = contours[i][j].X;
                    ys[j] = contours[i][j].Y;
                }
                MIL.MgraLines(mil_gra_id, mil_img, total_pt_num, xs, ys, MIL.M_NULL, MIL.M_NULL, MIL.M_POLYGON + MIL.M_FILLED);
            }
            MIL.MgraFree(mil_gra_id);
        }

        /// <summary>
        /// 指定影像上繪出背景，熱區由一維點集合
        /// </summary>
        /// <param name="mil_img"></param>
        /// <param name="contour"></param>
        /// <param name="is_white"></param>
        public static void FillPolygon(MIL_ID mil_img, Point[] contour, bool is_white)
        {
            // A single contour is wrapped as a one-element array, so it always takes the outer
            // colour.
            Point[][] contours = new Point[1][];
            contours[0] = contour;
            FillPolygon(mil_img, contours, is_white);
        }

        /// <summary>
        /// 指定影像上繪出背景，熱區由一維點集合
        /// </summary>
        /// <param name="mil_img"></param>
        /// <param name="contour"></param>
        /// <param name="f_c"></param>
        public static void FillPolygon(MIL_ID mil_img, Point[] contour, double f_c)
        {
            // f_c is passed as both the outer and inner colour, though only the outer one applies
            // to a single contour.
            Point[][] contours = new Point[1][];
            contours[0] = contour;
            FillPolygon(mil_img, contours, f_c, f_c);
        }

        /// <summary>
        /// 指定影像上繪出背景，熱區由二維點集合
        /// </summary>
        /// <param name="mil_img"></param>
        /// <param name="contours"></param>
        /// <param name="f_c"></param>
        /// <param name="b_c"></param>
        public static void FillPolygon(MIL_ID mil_img, PointF[][] contours, double f_c, double b_c)
        {
            // Same ordering, colours and skipping as the Point overload, but float coordinates are
            // passed to MIL as doubles without rounding.
            MIL_ID mil_gra_id = MIL.M_NULL;
            MIL.MgraAlloc(MIL.M_DEFAULT_HOST, ref mil_gra_id);
            for (int i = 0; i < contours.Length; i++)
            {
                if (contours[i].Length < 3)
                {
                    continue;
                }
                double c = 0;
                if (i == 0)
                {
                    c = f_c;
                }
                else
                {
                    c = b_c;
                }
                MIL.MgraColor(mil_gra_id, c);

                int total_pt_num = contours[i].Length;
                double[] xs = new double[total_pt_num];
                double[] ys = new double[total_pt_num];
                for (int j = 0; j < total_pt_num; j++)
                {
                    xs[j] = contours[i][j].X;
                    ys[j] = contours[i][j].Y;
                }
                MIL.MgraLines(mil_gra_id, mil_img, total_pt_num, xs, ys, MIL.M_NULL, MIL.M_NULL, MIL.M_POLYGON + MIL.M_FILLED);
            }

            MIL.MgraFree(mil_gra_id);
        }

        /// <summary>
        /// 指定影像上繪出背景，熱區由二維點集合
        /// </summary>
        /// <param name="mil_img"></param>
        /// <param name="contours"></param>
        /// <param name="is_white"></param>
        public static void FillPolygon(MIL_ID mil_img, PointF[][] contours, bool is_white)
        {
            // Float-coordinate form of the white/black overload, with the same rules for the first
            // and later contours.
            MIL_ID mil_gra_id = MIL.M_NULL;
            MIL.MgraAlloc(MIL.M_DEFAULT_HOST, ref mil_gra_id);
            for (int i = 0; i < contours.Length; i++)
            {
                if (contours[i].Length < 3)
                {
                    continue;
                }
                double c = 0;
                if (i == 0)
                {
                    c = is_white ? MIL.M_COLOR_WHITE : MIL.M_COLOR_BLACK;
                }
                else
                {
                    c = is_white ? MIL.M_COLOR_BLACK : MIL.M_COLOR_WHITE;
                }
                MIL.MgraColor(mil_gra_id, c);

                int total_pt_num = contours[i].Length;
                double[] xs = new double[total_pt_num];
                double[] ys = new double[total_pt_num];
                for (int j = 0; j < total_pt_num; j++)
                {
                    xs[j] = contours[i][j].X;
                    ys[j] = contours[i][j].Y;
                }
                MIL.MgraLines(mil_gra_id, mil_img, total_pt_num, xs, ys, MIL.M_NULL, MIL.M_NULL, MIL.M_POLYGON + MIL.M_FILLED);
            }

            MIL.MgraFree(mil_gra_id);
        }

        /// <summary>
        /// 指定影像上繪出背景，熱區由一維點集合
        /// </summary>
        /// <param name="mil_img"></param>
        /// <param name="contour"></param>
        /// <param name="is_white"></param>
        public static void FillPolygon(MIL_ID mil_img, PointF[] contour, bool is_white)
        {
            // Wraps one float contour so it is drawn with the outer colour.
            PointF[][] contours = new PointF[1][];
            contours[0] = contour;
            FillPolygon(mil_img, contours, is_white);
        }

        /// <summary>
        /// 指定影像上繪出背景，熱區由一維點集合
        /// </summary>
        /// <param name="mil_img"></param>
        /// <param name="contour"></param>
        /// <param name="f_c"></param>
        public static void FillPolygon(MIL_ID mil_img, PointF[] contour, double f_c)
        {
            // Wraps one float contour and uses f_c for both colours.
            PointF[][] contours = new PointF[1][];
            contours[0] = contour;
            FillPolygon(mil_img, contours, f_c, f_c);
        }

        /// <summary>
        /// 確保在範圍
        /// </summary>
        /// <param name="src_pt"></param>
        /// <param name="range"></param>
        /// <returns></returns>
        public static Point MakesurePointInRange(Point src_pt, Rectangle range)
        {
            // Clamps each coordinate into the rectangle. For example, the range (10, 10, 100, 50)
            // turns (200, −5) into (109, 10). With an empty range the upper clamp runs last, so X
            // ends at range.X − 1.
            Point res_pt = src_pt;
            if (res_pt.X < range.X)
                res_pt.X = range.X;
            if (res_pt.Y < range.Y)
                res_pt.Y = range.Y;
            // Right and Bottom lie one past the last pixel, so the clamp stops one short of them.
            if (res_pt.X > range.Right - 1)
                res_pt.X = range.Right - 1;
            if (res_pt.Y > range.Bottom - 1)
                res_pt.Y = range.Bottom - 1;
            return res_pt;
        }

        /// <summary>
        /// 視窗統計影像點數
        /// </summary>
        /// <param name="mil_mask_img1"></param>
        public static void GetImageSum(MIL_ID mil_mask_img1, out int sum)
        {
            // Sums every pixel of the whole image, with no mask. For a 0/1 image this is the
            // number of set pixels, read back as a 32-bit integer.
            sum = 0;
            MIL_ID result = MIL.M_NULL;
            MIL.MimAllocResult(MIL.M_DEFAULT_HOST, MIL.M_DEFAULT, MIL.M_STAT_LIST, ref result);
            MIL.MimStat(mil_mask_img1, result, MIL.M_STAT_SUM, MIL.M_NULL, MIL.M_NULL, MIL.M_NULL);
            MIL.MimGetResult(result, MIL.M_STAT_SUM + MIL.M_TYPE_MIL_INT32, ref sum);
            MIL.MimFree(result);
            return;
        }

        /// <summary>
        /// 視窗統計影像灰階mean
        /// </summary>
        /// <param name="mil_tar_img8"></param>
        /// <param name="mil_mask_img1"></param>
        /// <param name="mean"></param>
        public static void GetImageMaskMean(MIL_ID mil_tar_img8, MIL_ID mil_mask_img1, out double mean)
        {
            // The mask buffer is passed to MimStat together with the grey image, and the mean is
            // read back as a double. The result object is freed before returning.
            mean = 0;
            MIL_ID result = MIL.M_NULL;
            MIL.MimAllocResult(MIL.M_DEFAULT_HOST, MIL.M_DEFAULT, MIL.M_STAT_LIST, ref result);
            MIL.MimStat(mil_tar_img8, result, MIL.M_STAT_MEAN, MIL.M_STAT_LIST, mil_mask_img1, MIL.M_NULL);
            MIL.MimGetResult(result, MIL.M_STAT_MEAN + MIL.M_TYPE_MIL_DOUBLE, ref mean);
            MIL.MimFree(result);
            return;
        }

        /// <summary>
        /// 視窗統計影像灰階最大最小值
        /// </summary>
        /// <param name="mil_tar_img8"></param>
        /// <param name="mil_mask_img1"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        public static void GetImageMaskMinMax(MIL_ID mil_tar_img8, MIL_ID mil_mask_img1, out double min, out double max)
        {
            // Requests the minimum and maximum in one MimStat call with the mask buffer passed
            // along, then reads both as doubles. DoBlob compares the two values to set
            // IsMultiValue.
            min = 0;
            max = 0;
            MIL_ID result = MIL.M_NULL;
            MIL.MimAllocResult(MIL.M_DEFAULT_HOST, MIL.M_DEFAULT, MIL.M_STAT_LIST, ref result);
            MIL.MimStat(mil_tar_img8, result, MIL.M_MIN + MIL.M_MAX, MIL.M_STAT_LIST, mil_mask_img1, MIL.M_NULL);
            MIL.MimGetResult(result, MIL.M_MIN + MIL.M_TYPE_MIL_DOUBLE, ref min);
            MIL.MimGetResult(result, MIL.M_MAX + MIL.M_TYPE_MIL_DOUBLE, ref max);
            MIL.MimFree(result);
            return;
        }

        public static unsafe float QuerySubPixelValue(byte* img8_add, int img_width, int img_height, int img_pitch, PointF query_pt)
        {
            // Bilinear interpolation between the four pixels around the point, reading raw bytes
            // with the given pitch.
            int x1 = (int)query_pt.X, y1 = (int)query_pt.Y;

            // The last column and row are rejected because the interpolation also reads x1 + 1 and
            // y1 + 1. For example, with width 100, X up to just under 99 is accepted. Out-of-range
            // points return −1, which callers see as a very dark sample.
            if (x1 < 0 || y1 < 0 || x1 >= img_width - 1 || y1 >= img_height - 1)
            {
                //out of image
                return -1;
            }

            float dx2 = query_pt.X - x1;
            float dy2 = query_pt.Y - y1;

            byte* ptr11 = img8_add + y1 * img_pitch;
            byte* ptr21 = ptr11 + img_pitch;

            // Each row is blended across X, then the two rows are blended across Y. For example,
            // at (10.25, 20.5) with row 20 at 100 and 200 and row 21 at 0 and 40, the row values
            // are 125 and 10, so the result is 67.5.
            float res1 = (1.0f - dx2) * ptr11[x1] + dx2 * ptr11[x1 + 1];
            float res2 = (1.0f - dx2) * ptr21[x1] + dx2 * ptr21[x1 + 1];

            return res1 * (1.0f - dy2) + res2 * dy2;
        }

        public static unsafe float[] GetImageProfile(MilImageData mil_img8_data, PointF start_pt, PointF end_pt)
        {
            // Returns one interpolated value per point given by InterpolatePoints, with −1
            // wherever a point falls outside the usable area.
            float[] samples = null;

            byte* img8_add = (byte*)mil_img8_data.Scan0;
            PointF[] points = Geometric.InterpolatePoints(start_pt, end_pt);
            samples = new float[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                samples[i] = QuerySubPixelValue(img8_add, mil_img8_data.Size.Width, mil_img8_data.Size.Height, mil_img8_data.Stride, points[i]);
            }
            return samples;
        }

        /// <summary>
        /// 求邊緣(偏差)
        /// </summary>
        /// <param name="mil_img8_data"></param>
        /// <param name="center_pt"></param>
        /// <param name="normal_vec"></param>
        /// <param name="type"></param>
        /// <param name="test_range"></param>
        /// <param name="test_samp_num"></param>
        /// <param name="test_inflate"></param>
        /// <param name="min_diff"></param>
        /// <param name="gray_thd"></param>
        /// <returns></returns>
        public static unsafe bool FindEdgeByMaxDiff(MilImageData mil_img8_data, PointF center_pt, PointF normal_vec, out int res_edge_id, 
            FindEdgeType type, int test_range, int test_samp_num, int test_inflate, int min_diff, float gray_thd)
        {
            // The line is sampled test_len pixels to each side of center_pt along normal_vec.
            // test_len adds the window size and the inflate gap to test_range so that windows can
            // sit on both sides of every candidate. For example, range 10, windows of 3 and
            // inflate 1 give 14 pixels each way.
            Rectangle img8_region = new Rectangle(0, 0, mil_img8_data.Size.Width, mil_img8_data.Size.Height);
            res_edge_id = 0;
            int test_len = test_range + test_samp_num + test_inflate;

            PointF first_pt = new PointF(center_pt.X - normal_vec.X * test_len, center_pt.Y - normal_vec.Y * test_len);
            PointF last_pt = new PointF(center_pt.X + normal_vec.X * test_len, center_pt.Y + normal_vec.Y * test_len);
            // If either rounded end point falls outside the image, no sampling is done and the
            // method returns false with res_edge_id 0.
            if (!img8_region.Contains(Point.Round(first_pt)) || !img8_region.Contains(Point.Round(last_pt)))
            {
                return false;
            }

            float[] samples = null;

            byte* img8_add = (byte*)mil_img8_data.Scan0;
            PointF[] points = Geometric.InterpolatePoints(first_pt, last_pt);
            samples = new float[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                samples[i] = QuerySubPixelValue(img8_add, mil_img8_data.Size.Width, mil_img8_data.Size.Height, mil_img8_data.Stride, points[i]);
            }

            //蒐索區
            int test_length = samples.Length - (test_samp_num + test_inflate) * 2;//必須減去inflate的區域
            // test_length is the number of candidate positions left after taking a window plus
            // inflate gap off each end. Window A covers samples i to i + test_samp_num − 1 and
            // window B starts compare_inc_id later. For example, with 29 samples, windows of 3 and
            // inflate 1 there are 21 candidates: A is i..i+2, B is i+6..i+8, and the gap centre i
            // + 4 (base_inc_id) is the candidate sample.
            float ave_gray = 0;
            int find_edge_ID = -1;
            // Starting from float.MinValue makes the first candidate always taken. The strict
            // comparison keeps the earliest of equal maximums.
            float prev_max_diff = float.MinValue;
            int compare_inc_id = test_samp_num + (test_inflate * 2) + 1;//從測試區間1(左邊)開始，一直到in_length_t結束
            int base_inc_id = test_samp_num + test_inflate;//基底數據起點開始

            //開始尋找邊緣不斷進行
            for (int i = 0; i < test_length; i++)
            {
                // ave_gray adds up the gap-centre samples of every candidate. It is used only when
                // no strong edge is found.
                ave_gray += samples[i + base_inc_id];
                //比較區塊A,B相比較
                int compare_id1 = i;                  //區域A:從左起區塊
                int compare_id2 = i + compare_inc_id; //區域B:右起區塊
                float gray_sum1 = 0;
                float gray_sum2 = 0;
                for (int j = 0; j < test_samp_num; j++)
                {
                    gray_sum1 += samples[compare_id1 + j];
                    gray_sum2 += samples[compare_id2 + j];
                }
                //最大平均差值值
                float curr_max_diff = 0;
                // Black_to_White wants window B, further along normal_vec, brighter than window A;
                // White_to_Black wants the opposite.
                if (type == FindEdgeType.Black_to_White)
                {
                    curr_max_diff = gray_sum2 - gray_sum1;
                }
                else
                {
                    curr_max_diff = gray_sum1 - gray_sum2;
                }
                if (curr_max_diff > prev_max_diff)
                {
                    prev_max_diff = curr_max_diff;
                    find_edge_ID = i;
                }
            }
            // The best summed difference is turned into a mean difference per sample and compared
            // with min_diff. For example, sums of 300 and 60 over windows of 3 give (300 − 60) / 3
            // = 80, which passes a min_diff of 50.
            bool is_find_edge_ok = ((prev_max_diff / test_samp_num) >= min_diff); // 綜合差值

            //將邊緣把座標設定為與中心點作一個減法的值
            if (find_edge_ID >= 0)
            {
                // The edge index is relative to the scan centre, so 0 means the edge lies on
                // center_pt, and negative means toward the start side.
                res_edge_id = find_edge_ID - (test_length / 2);
            }

            //失敗判斷
            if (!is_find_edge_ok)
            {
                // With no strong edge, the mean centre grey level decides which end of the range
                // to report. For Black_to_White, a dark mean gives +test_range and a bright one
                // −test_range, reversed for White_to_Black. The method still returns false.
                ave_gray /= test_length;
                //非連續顏色占大部分，判斷中心灰度
                bool is_dark = (ave_gray < gray_thd);
                if (type == FindEdgeType.Black_to_White)
                {
                    res_edge_id = is_dark ? test_range : -test_range;
                }
                else
                {
                    res_edge_id = is_dark ? -test_range : test_range;
                }
            }

            return is_find_edge_ok;
        }

        /// <summary>
        /// 求邊緣(灰度)
        /// </summary>
        /// <param name="mil_img8_data"></param>
        /// <param name="center_pt"></param>
        /// <param name="normal_vec"></param>
        /// <param name="type"></param>
        /// <param name="test_range"></param>
        /// <param name="continue_thd"></param>
        /// <param name="gray_thd"></param>
        /// <returns></returns>
        public static unsafe bool FindEdgeByIntensity(MilImageData mil_img8_data, PointF center_pt, PointF normal_vec, out int res_edge_id, 
            FindEdgeType type, int test_range, int continue_thd, float gray_thd)
        {
            // Samples the line test_range pixels to each side of center_pt. If an end point is
            // outside the image it returns false with res_edge_id 0.
            Rectangle img8_region = new Rectangle(0, 0, mil_img8_data.Size.Width, mil_img8_data.Size.Height);
            res_edge_id = 0;

            PointF first_pt = new PointF(center_pt.X - normal_vec.X * test_range, center_pt.Y - normal_vec.Y * test_range);
            PointF last_pt = new PointF(center_pt.X + normal_vec.X * test_range, center_pt.Y + normal_vec.Y * test_range);
            if (!img8_region.Contains(Point.Round(first_pt)) || !img8_region.Contains(Point.Round(last_pt)))
            {
                return false;
            }

            float[] samples = null;
            byte* img8_add = (byte*)mil_img8_data.Scan0;
            PointF[] points = Geometric.InterpolatePoints(first_pt, last_pt);
            samples = new float[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                samples[i] = QuerySubPixelValue(img8_add, mil_img8_data.Size.Width, mil_img8_data.Size.Height, mil_img8_data.Stride, points[i]);
            }

            int sample_length = samples.Length;
            int center_id = sample_length / 2;
            // find_edge_ID follows the last sample that is not inside a run of target-coloured
            // samples, and continue_count is the length of the current run.
            int find_edge_ID = sample_length;
            int continue_count = 0;

            //開始尋找邊緣不斷進行
            for (int i = 0; i < sample_length; i++)
            {
                float value = samples[i];
                bool is_continue = false;
                if (type == FindEdgeType.Black_to_White)
                {
                    is_continue = (value > gray_thd);
                }
                else
                {
                    is_continue = (value < gray_thd);
                }
                if (is_continue)
                { 
                    continue_count++;
                    // Runs shorter than continue_thd leave find_edge_ID where it was. Once a run
                    // reaches continue_thd, i − continue_count is the sample just before the run
                    // began.
                    if (continue_count < continue_thd) 
                    { 
                        continue; 
                    }
                    find_edge_ID = i - continue_count;
                    // A long enough run found before the centre does not end the search, so a
                    // later run can replace it. The first qualifying run at or past the centre
                    // ends the loop.
                    if (i < center_id) 
                    {
                        continue; 
                    }
                    break;
                }
                continue_count = 0;
                // Any sample outside the target colour resets the run and becomes the new
                // candidate. For example, with continue_thd 3 and 21 samples (centre 10), if
                // samples 0 to 11 are dark and the rest bright, i = 14 completes the run, giving
                // find_edge_ID 11 and res_edge_id 1.
                find_edge_ID = i;
            }

            //將邊緣把座標設定為與中心點作一個減法的值
            res_edge_id = find_edge_ID - center_id;
            // Returns true whenever the line fits in the image, even when no run qualified. In
            // that case the result is the last non-run sample, relative to the centre.
            return true;
        }

        public static unsafe bool FindContentCount(MilImageData mil_img8_data, PointF center_pt, PointF normal_vec, out int res_count,
            FindContentType type,int test_range,float gray_thd)
        {
            // Counts samples strictly darker or strictly brighter than gray_thd along the same
            // ±test_range line, so samples equal to the threshold count for neither type. Returns
            // false with count 0 when an end point is outside the image.
            Rectangle img8_region = new Rectangle(0, 0, mil_img8_data.Size.Width, mil_img8_data.Size.Height);
            res_count = 0;
            PointF first_pt = new PointF(center_pt.X - normal_vec.X * test_range, center_pt.Y - normal_vec.Y * test_range);
            PointF last_pt = new PointF(center_pt.X + normal_vec.X * test_range, center_pt.Y + normal_vec.Y * test_range);
            if (!img8_region.Contains(Point.Round(first_pt)) || !img8_region.Contains(Point.Round(last_pt)))
            {
                return false;
            }

            byte* img8_add = (byte*)mil_img8_data.Scan0;
            PointF[] points = Geometric.InterpolatePoints(first_pt, last_pt);
            for (int i = 0; i < points.Length; i++)
            {
                float value = QuerySubPixelValue(img8_add, mil_img8_data.Size.Width, mil_img8_data.Size.Height, mil_img8_data.Stride, points[i]);
                if (type == FindContentType.Black)
                {
                    if (value < gray_thd)
                    {
                        res_count++;
                    }
                }
                else if(type == FindContentType.White)
                {
                    if (value > gray_thd)
                    {
                        res_count++;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Gives the expected brightness change along normal_vec: Black_to_White means samples
        /// further toward the positive end should be brighter.
        /// </summary>
        public enum FindEdgeType
        {
            Black_to_White,
            White_to_Black
        }

        /// <summary>
        /// Chooses which side of gray_thd FindContentCount counts.
        /// </summary>
        public enum FindContentType
        {
            Black,
            White
        }
    }
}
