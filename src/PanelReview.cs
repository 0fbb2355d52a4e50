/*
 * Turns one inspected panel's defect list into counts, alarm flags and an OK/NG result, then
 * writes them to disk; a separate parameter class loads and saves tuning values. UpdateResult
 * walks DefectList, expanding merged defects into their children, and adds each child to its piece
 * in PieceList, to the per-type totals and to DefectNumTotal. It then sets piece alarms from
 * PieceAry and the panel alarm and result from InspectParam thresholds. DumpResult reads those
 * results to write an INI-style Inspect.dft, an Inspect.vrs text file and a PieceResult.csv grid,
 * so UpdateResult must run before it. ResetResult clears results but keeps the recipe and piece
 * arrays, while Reset drops them too.
 */
using mjUtility.FS;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using mjUtility.IniF;
using Matrox.MatroxImagingLibrary;

namespace AOIKernel
{
	/// <summary>
	/// Holds one panel's pieces, defects and results; its counters only make sense after
	/// ResetResult (or Reset plus reloading) followed by UpdateResult.
	/// </summary>
	public class aoiProcessPanel
	{
		/// <summary>
		/// Indexed by each defect's StripPieceID in UpdateResult, so a defect's StripPieceID must
		/// be a valid position in this list.
		/// </summary>
		public List<aoiProcessStripPieceItem> PieceList = new List<aoiProcessStripPieceItem>();
		/// <summary>
		/// May hold aoiDefectItemMerge entries; every count and dump below treats each child of a
		/// merged entry as its own defect.
		/// </summary>
		public List<aoiDefectItem> DefectList = new List<aoiDefectItem>();

		public aoiRecipe Recipe;
		/// <summary>
		/// Reset resets each strip and sets this to null; ResetResult only resets each strip's
		/// results and keeps the array.
		/// </summary>
		public aoiProcessStripItem[] StripAry;
		/// <summary>
		/// Indexed by a defect's PieceID in DumpResult, so PieceID must be a valid position here;
		/// Reset sets it to null, ResetResult keeps it.
		/// </summary>
		public aoiProcessPieceItem[] PieceAry;
		public aoiProcessPanelResult ProcessPanelResult = aoiProcessPanelResult.Undefined;
		public bool IsFrameStart;
		public bool IsFrameEnd;
		public bool IsPanelAlignDone;
		public bool IsPanelAlign;
		public bool IsPanelAlarm;
		public aoiProcessParam ProcessParam;
		public aoiInspectParam InspectParam;
		// For Result
		public int DefectNumTotal;
		/// <summary>
		/// Panel-wide defect count per type, one slot per aoiDefectType member, addressed by the
		/// bit position of the flag value rather than by member order.
		/// </summary>
		private int[] m_defect_type_num_total;

		public aoiProcessPanel()
		{
			// Sized by how many members the enum has, so only flags whose bit position is below
			// that count get a slot.
			m_defect_type_num_total = new int[Enum.GetValues(typeof(aoiDefectType)).Length];
		}

		/// <summary>
		/// Maps a single-bit flag to its bit position with log2, e.g. 0x1000 gives 12; the 0.001
		/// keeps a log result that lands just below a whole number from truncating one too low. A
		/// value with several bits set maps to its highest bit, e.g. 0x3 gives 1.
		/// </summary>
		public int GetDefectTypeNum(aoiDefectType def_type)
		{
			//  0x00000001 --> 0
			//  0x00000002 --> 1
			//  0x00000004 --> 2
			//  0x00000008 --> 3
			//  0x00000010 --> 4
			//  0x00000100 --> 8
			//  0x00001000 --> 12
			//  0x00010000 --> 16
			//  0x40000000 --> 30
			int idx = (int)(Math.Log((int)def_type, 2.0) + 0.001);
			int num = 0;
			// A bit position at or beyond the array length, e.g. 30 when the enum has fewer than
			// 31 members, has no slot, so the count reads as 0.
			if (idx >= 0 && idx < m_defect_type_num_total.Length)
			{
				num = m_defect_type_num_total[idx];
			}
			return num;
		}
		/// <summary>
		/// Same bit-position mapping as GetDefectTypeNum; a position without a slot makes the call
		/// do nothing.
		/// </summary>
		public void SetDefectTypeNum(aoiDefectType def_type, int num)
		{
			//  0x00000001 --> 0
			//  0x00000002 --> 1
			//  0x00000004 --> 2
			//  0x00000008 --> 3
			//  0x00000010 --> 4
			//  0x00000100 --> 8
			//  0x00001000 --> 12
			//  0x00010000 --> 16
			//  0x40000000 --> 30
			int idx = (int)(Math.Log((int)def_type, 2.0) + 0.001);
			if (idx >= 0 && idx < m_defect_type_num_total.Length)
			{
				 m_defect_type_num_total[idx] = num;
			}
		}
		/// <summary>
		/// Adds rather than replaces; used by UpdateResult to count one defect at a time, with the
		/// same bit-position mapping and silent skip for positions without a slot.
		/// </summary>
		public void AddDefectTypeNum(aoiDefectType def_type, int num)
		{
			//  0x00000001 --> 0
			//  0x00000002 --> 1
			//  0x00000004 --> 2
			//  0x00000008 --> 3
			//  0x00000010 --> 4
			//  0x00000100 --> 8
			//  0x00001000 --> 12
			//  0x00010000 --> 16
			//  0x40000000 --> 30
			int idx = (int)(Math.Log((int)def_type, 2.0) + 0.001);
			if (idx >= 0 && idx < m_defect_type_num_total.Length)
			{
				 m_defect_type_num_total[idx] += num;
			}
		}

		public void PrepareInspect()
		{
		}
		/// <summary>
		/// Rebuilds panel totals from scratch each call, but the PieceList counters are only added
		/// to here, so pieces must be cleared first (ResetResult does this) or a second call counts
		/// every defect twice.
		/// </summary>
		public void UpdateResult()
		{
			DefectNumTotal = 0;
			for (int i = 0; i < m_defect_type_num_total.Length; i++)
			{
				m_defect_type_num_total[i] = 0;
			}
			for (int i = 0; i < DefectList.Count; i++)
			{
				aoiDefectItem def_item = DefectList[i];
				// Each defect's info is refreshed before its type and piece fields are read below.
				def_item.UpdataDefectInfo();

				// A merged defect counts once per child, not once for itself, so a merge of three
				// defects adds 3 to DefectNumTotal and to the children's pieces.
				if (def_item.IsMergeDefect)
				{
					foreach (aoiDefectItem item in (def_item as aoiDefectItemMerge).DefectItemList)
					{
						this.PieceList[item.StripPieceID].DefectNum += 1;
						this.DefectNumTotal += 1;
						// The piece's DefectType accumulates as a bit OR of every type seen, e.g.
						// an Edge and a Circuit defect leave both bits set.
						this.PieceList[item.StripPieceID].DefectType = this.PieceList[item.StripPieceID].DefectType | item.DefectType;
						this.PieceList[item.StripPieceID].AddDefectTypeNum(item.DefectType, 1);
						this.AddDefectTypeNum(item.DefectType, 1);
					}
				}
				else
				{
					this.PieceList[def_item.StripPieceID].DefectNum += 1;
					this.DefectNumTotal += 1;
					this.PieceList[def_item.StripPieceID].DefectType = this.PieceList[def_item.StripPieceID].DefectType | def_item.DefectType;
					this.PieceList[def_item.StripPieceID].AddDefectTypeNum(def_item.DefectType, 1);
					this.AddDefectTypeNum(def_item.DefectType, 1);
				}
			}

			// Piece alarms read DefectNum from PieceAry, while the loop above added counts to
			// PieceList items; with a threshold of 5, a piece with 5 defects alarms and one with 4
			// does not.
			for (int i = 0; i < this.PieceAry.Length; i++)
			{
				aoiProcessPieceItem pcs_item = this.PieceAry[i];
				pcs_item.IsAlarm = false;
				if (pcs_item.DefectNum >= InspectParam.PieceAlarmDefectThd)
				{
					pcs_item.IsAlarm = true;
				}
			}

			// Is Alarm
			if (DefectNumTotal >= InspectParam.PanelAlarmDefectThd)
			{
				// The panel alarms when the total reaches the threshold: with PanelAlarmDefectThd
				// 10, exactly 10 defects already alarm.
				IsPanelAlarm = true;
			}
			else
			{
				IsPanelAlarm = false;
			}

			// Result
			ProcessPanelResult = aoiProcessPanelResult.OK;
			// NG needs strictly more than the threshold: with PieceTotalDefectThd 10, 10 defects
			// stay OK and 11 give NG.
			if (DefectNumTotal > InspectParam.PieceTotalDefectThd)
			{
				ProcessPanelResult = aoiProcessPanelResult.NG;
			}
		}
		/// <summary>
		/// Full teardown for a new panel: clears counters and flags, resets and discards every
		/// strip, piece and defect, and drops the recipe, so DumpResult and UpdateResult cannot run
		/// again until these are set anew.
		/// </summary>
		public void Reset()
		{
			IsFrameStart = false;
			IsFrameEnd = false;
			IsPanelAlignDone = false;
			IsPanelAlign = false;
			IsPanelAlarm = false;
			DefectNumTotal = 0;
			for (int i = 0; i < m_defect_type_num_total.Length; i++)
			{
				m_defect_type_num_total[i] = 0;
			}

			Recipe = null;

			if (PieceAry != null)
			{
				for (int i = 0; i < PieceAry.Length; i++)
				{
					PieceAry[i].Reset();
				}
				PieceAry = null;
			}
			if (StripAry != null)
			{
				for (int i = 0; i < StripAry.Length; i++)
				{
					StripAry[i].Reset();
				}
				StripAry = null;
			}

			for (int i = 0; i < PieceList.Count; i++)
			{
				this.PieceList[i].Reset();
			}
			this.PieceList.Clear();

			IsFrameStart = false;
			IsFrameEnd = false;
			IsPanelAlignDone = false;
			IsPanelAlign = false;
			IsPanelAlarm = false;

			for (int i = 0; i < this.DefectList.Count; i++)
			{
				this.DefectList[i].Reset();
			}
			this.DefectList.Clear();

			ProcessPanelResult = aoiProcessPanelResult.Undefined;
		}
		/// <summary>
		/// Clears results only, so the same panel layout and recipe can be inspected again; strips
		/// and pieces are reset in place, defects are reset and removed from the list.
		/// </summary>
		public void ResetResult()
		{
			IsFrameStart = false;
			IsFrameEnd = false;
			IsPanelAlignDone = false;
			IsPanelAlign = false;
			IsPanelAlarm = false;
			DefectNumTotal = 0;
			for (int i = 0; i < m_defect_type_num_total.Length; i++)
			{
				m_defect_type_num_total[i] = 0;
			}

			if (PieceAry != null)
			{
				for (int i = 0; i < PieceAry.Length; i++)
				{
					PieceAry[i].ResetResult();
				}
			}
			if (StripAry != null)
			{
				for (int i = 0; i < StripAry.Length; i++)
				{
					StripAry[i].ResetResult();
				}
			}
			for (int i = 0; i < PieceList.Count; i++)
			{
				PieceList[i].ResetResult();
			}

			for (int i = 0; i < this.DefectList.Count; i++)
			{
				DefectList[i].Reset();
			}
			DefectList.Clear();

			ProcessPanelResult = aoiProcessPanelResult.Undefined;
		}
		/// <summary>
		/// Writes three files into result_path: Inspect.dft, then Inspect.vrs, then
		/// PieceResult.csv. It reads Recipe and PieceAry, so neither may be null, and it reports
		/// the results of the last UpdateResult call.
		/// </summary>
		public void DumpResult(string result_path, int pnl_id)
		{
			FileSystem.CreateEmptyDirectory(result_path);


			string dft_file = string.Format("{0}\\Inspect.dft", result_path);

			IniFile inifile = new IniFile();

			// The Info section describes the whole panel: recipe identity, resolution, flags,
			// piece count and defect totals.
			SectionData mysec = inifile["Info"];
			mysec["Version"].ValueString = Recipe.Version;
			mysec["Creater"].ValueString = Recipe.Creater;
			mysec["ResolutionXMM"].ValueSingle = Recipe.ResolutionXMM;
			mysec["ResolutionYMM"].ValueSingle = Recipe.ResolutionYMM;
			mysec["IsPanelAlign"].ValueBoolean = this.IsPanelAlign;
			mysec["IsPanelAlarm"].ValueBoolean = this.IsPanelAlarm;
			mysec["PieceNumber"].ValueInt32 = this.PieceAry.Length;
			mysec["DefectNumTotal"].ValueInt32 = this.DefectNumTotal;
			// One key per enum member, e.g. DefectNumTotal_Edge; members without a slot in the
			// totals array are written as 0.
			foreach (aoiDefectType dt in Enum.GetValues(typeof(aoiDefectType)))
			{
				mysec["DefectNumTotal_" + dt.ToString()].ValueInt32 = GetDefectTypeNum(dt);
			}
			mysec["PanelResult"].ValueString = this.ProcessPanelResult.ToString();
			for (int i = 0; i < this.PieceAry.Length; i++)
			{
				aoiProcessPieceItem pcs_item = this.PieceAry[i];

				// One section per piece, named by its position in PieceAry, e.g. PCS0, PCS1.
				mysec = inifile["PCS" + i.ToString()];
				mysec["PieceID"].ValueInt32 = pcs_item.PieceID;
				mysec["PieceXID"].ValueInt32 = pcs_item.PieceXID;
				mysec["PieceYID"].ValueInt32 = pcs_item.PieceYID;
				mysec["IsAlarm"].ValueBoolean = pcs_item.IsAlarm;
				mysec["IsAlign"].ValueBoolean = pcs_item.IsAlign;
				mysec["DefectNum"].ValueInt32 = pcs_item.DefectNum;
				foreach (aoiDefectType dt in Enum.GetValues(typeof(aoiDefectType)))
				{
					mysec["DefectNum_" + dt.ToString()].ValueInt32 = pcs_item.GetDefectTypeNum(dt);
				}
			}

			// Runs across merged children too, so section names D0, D1, ... and image file names
			// share one numbering with no gaps.
			int def_count = 0;
			for (int i = 0; i < this.DefectList.Count; i++)
			{
				aoiDefectItem def_item = this.DefectList[i];
				if (def_item.IsMergeDefect)
				{
					foreach (aoiDefectItem item in (def_item as aoiDefectItemMerge).DefectItemList)
					{
						mysec = inifile["D" + def_count.ToString()];
						// Images are written only when neither the panel nor the defect's piece is
						// in alarm; their text data is written either way.
						DumpDefectItem(item, def_count, mysec, result_path, (!this.IsPanelAlarm && !this.PieceAry[item.PieceID].IsAlarm));
						def_count++;
					}
				}
				else
				{
					mysec = inifile["D" + def_count.ToString()];
					DumpDefectItem(def_item, def_count, mysec, result_path, (!this.IsPanelAlarm && !this.PieceAry[def_item.PieceID].IsAlarm));
					def_count++;
				}
			}

			// Only reached if nothing above throws; the two files after this are written only once
			// this save returns.
			inifile.Save(dft_file);

			string vrs_file = string.Format("{0}\\Inspect.vrs", result_path);
			this.DumpVRS(vrs_file, pnl_id);

			string pcs_result_file = string.Format("{0}\\PieceResult.csv", result_path);
			this.DumpPieceResult(pcs_result_file);
		}
		/// <summary>
		/// Fills one defect section with its common fields, then adds fields specific to its
		/// subtype, then writes its images when is_image is true. def_index names the image files
		/// so they match the section.
		/// </summary>
		private void DumpDefectItem(aoiDefectItem def_item, int def_index, SectionData def_sec, string result_path, bool is_image)
		{
			def_sec["StripID"].ValueInt32 = def_item.StripID;
			def_sec["PieceID"].ValueInt32 = def_item.PieceID;
			def_sec["StripPieceID"].ValueInt32 = def_item.StripPieceID;
			def_sec["StripDefectRoi"].ValueRectangle = def_item.StripDefectRoi;
			def_sec["PanelDefectRoi"].ValueRectangle = def_item.PanelDefectRoi;
			def_sec["PieceDefectRoi"].ValueRectangle = def_item.PieceDefectRoi;
			// The polygon key is left out entirely when there is no polygon.
			if (def_item.StripPolygon != null)
			{
				def_sec["StripPolygon"].ValuePointFArray = def_item.StripPolygon;
			}
			def_sec["IsMergeDefect"].ValueBoolean = def_item.IsMergeDefect;
			def_sec["DefectType"].ValueInt32 = (int)def_item.DefectType;
			def_sec["DefectDispType"].ValueInt32 = (int)def_item.DefectDispType;
			def_sec["DefectInfo"].ValueString = def_item.DefectInfo;
			// Subtype fields are added only when the declared DefectType matches and the object
			// really is the matching subclass; otherwise the section has only the common fields.
			if (def_item.DefectType == aoiDefectType.Base || def_item.DefectType == aoiDefectType.Circuit)
			{
				aoiDefectItemDC item = def_item as aoiDefectItemDC;
				if (item != null)
				{
					def_sec["DCDefectType"].ValueInt32 = (int)item.DCDefectType;
					def_sec["DefectArea"].ValueDouble = item.DefectArea;
				}
			}
			else if (def_item.DefectType == aoiDefectType.Edge)
			{
				aoiDefectItemEdge item = def_item as aoiDefectItemEdge;
				if (item != null)
				{
					def_sec["EdgeDefectType"].ValueInt32 = (int)item.EdgeDefectType;
					def_sec["EdgeType"].ValueInt32 = (int)item.EdgeType;
					// The key DefectLength carries the item's DefectWidth value.
					def_sec["DefectLength"].ValueDouble = item.DefectWidth;
					def_sec["DefectArea"].ValueDouble = item.DefectArea;
				}
			}
			else if (def_item.DefectType == aoiDefectType.LineWidth || def_item.DefectType == aoiDefectType.LineDist)
			{
				aoiDefectItemLine item = def_item as aoiDefectItemLine;
				if (item != null)
				{
					def_sec["LineDefectType"].ValueInt32 = (int)item.LineDefectType;
					def_sec["DefectLength"].ValueDouble = item.DefectWidth;
					def_sec["MinDiffRatio"].ValueDouble = item.MinDiffRatio;
					def_sec["MaxDiffRatio"].ValueDouble = item.MaxDiffRatio;
					def_sec["MinFillRatio"].ValueDouble = item.MinFillRatio;
				}
			}


			// For index 7 these give "7_mask.tiff" and "7_img.tiff" inside result_path.
			string mask_file = string.Format("{0}\\{1}_mask.tiff", result_path, def_index);
			string img_file = string.Format("{0}\\{1}_img.tiff", result_path, def_index);
			if (is_image)
			{
				// Each image is written only when its buffer has been allocated, so a defect may
				// produce the mask, the image, both or neither.
				if (def_item.MILDefectImage1 != MIL.M_NULL)
				{
					aoiProcess.SaveMILImage1(def_item.MILDefectImage1, mask_file);
				}
				if (def_item.MILDefectImage8 != MIL.M_NULL)
				{
					MIL.MbufExport(img_file, 4101L, def_item.MILDefectImage8);
				}
			}
		}
		/// <summary>
		/// Writes a text file with a short header, a [general] key=value section and a [defects]
		/// list of one line per defect. Errors while writing are not reported to the caller; the
		/// writer is closed in every case.
		/// </summary>
		private void DumpVRS(string vrs_file, int pnl_id)
		{
			StreamWriter sw = null;

			// Panel size in pixels from millimetres over millimetres per pixel, e.g. 250 mm at
			// 0.01 mm per pixel gives 25000; the cast truncates.
			int panel_w = (int)(Recipe.PanelWidthMM / Recipe.ResolutionXMM);
			int panel_h = (int)(Recipe.PanelHeightMM / Recipe.ResolutionYMM);

			try
			{
				sw = new StreamWriter(vrs_file, false, Encoding.UTF8);

				// The header is the defect total, a fixed "0.0" and the panel id followed by four
				// zeros.
				sw.WriteLine(string.Format("{0}", DefectNumTotal));
				sw.WriteLine(string.Format("{0}", "0.0"));

				sw.WriteLine(string.Format("{0} 0 0 0 0", pnl_id));

				sw.WriteLine();

				sw.WriteLine(string.Format("[general]"));
				sw.WriteLine(string.Format("{0}={1}", "version", Recipe.Version));
				sw.WriteLine(string.Format("{0}={1}", "status", ""));
				sw.WriteLine(string.Format("{0}={1}", "created_by", Recipe.Creater));
				sw.WriteLine(string.Format("{0}={1}", "number_of_defects", DefectNumTotal));
				sw.WriteLine(string.Format("{0}={1}", "defects_to_pcbs", ""));
				sw.WriteLine(string.Format("{0}={1}", "transformation", ""));
				// The scan area spans the whole panel from the origin to the pixel size computed
				// above.
				sw.WriteLine(string.Format("{0}={1}", "scan_area", string.Format("{0} {1} {2} {3}", 0, 0, panel_w, panel_h)));
				sw.WriteLine(string.Format("{0}={1}", "align", ""));
				sw.WriteLine(string.Format("{0}={1}", "margin", ""));
				sw.WriteLine(string.Format("{0}={1}", "calib_coordinates", ""));
				sw.WriteLine(string.Format("{0}={1}", "shift", ""));
				sw.WriteLine(string.Format("{0}={1}", "target1", ""));
				sw.WriteLine(string.Format("{0}={1}", "target1_online", ""));
				sw.WriteLine(string.Format("{0}={1}", "target2", ""));
				sw.WriteLine(string.Format("{0}={1}", "target2_online", ""));
				sw.WriteLine(string.Format("{0}={1}", "align_shift", ""));
				sw.WriteLine(string.Format("{0}={1}", "panel_result", this.ProcessPanelResult.ToString()));

				sw.WriteLine();

				sw.WriteLine(string.Format("[defects]"));

				// Each line is the panel ROI's X and Y, the PieceID and the type's integer value;
				// merged defects are expanded, so the line count equals DefectNumTotal after
				// UpdateResult.
				for (int i = 0; i < DefectList.Count; i++)
				{
					aoiDefectItem def_item = DefectList[i];
					if (def_item.IsMergeDefect)
					{
						foreach (aoiDefectItem item in (def_item as aoiDefectItemMerge).DefectItemList)
						{
							sw.WriteLine(string.Format("{0} {1} {2} {3}", item.PanelDefectRoi.X, item.PanelDefectRoi.Y, item.PieceID, (int)item.DefectType));
						}
					}
					else
					{
						sw.WriteLine(string.Format("{0} {1} {2} {3}", def_item.PanelDefectRoi.X, def_item.PanelDefectRoi.Y, def_item.PieceID, (int)def_item.DefectType));
					}
				}
			}
			catch
			{
			}
			finally
			{
				if (sw != null)
				{
					sw.Close();
					sw.Dispose();
				}
			}
		}
		/// <summary>
		/// Writes a CSV grid of PieceNumX columns by PieceNumY rows, each cell holding the defect
		/// type of the piece at that grid position. Errors are not reported to the caller.
		/// </summary>
		private void DumpPieceResult(string pcs_result_file)
		{
			StreamWriter sw = null;

			try
			{
				sw = new StreamWriter(pcs_result_file, false);

				sw.Write("DefectType");
				// With PieceNumX 3 the header reads "DefectType,1,2,3"; row labels and column
				// headers count from 1, while piece IDs count from 0.
				for (int x = 0; x < Recipe.PieceNumX; x++)
				{
					sw.Write("," + (x + 1).ToString());
				}
				sw.Write("\r\n");

				for (int y = 0; y < Recipe.PieceNumY; y++)
				{
					sw.Write((y + 1).ToString());
					for (int x = 0; x < Recipe.PieceNumX; x++)
					{
						// A grid cell with no matching piece keeps type 0; otherwise the first
						// piece with that X and Y ID is used.
						aoiDefectType pcs_def = (aoiDefectType)0;
						for (int i = 0; i < PieceAry.Length; i++)
						{
							aoiProcessPieceItem pcs_item = this.PieceAry[i];
							if (pcs_item.PieceXID == x && pcs_item.PieceYID == y)
							{
								pcs_def = pcs_item.DefectType;
								break;
							}
						}
						sw.Write("," + aoiDefectItem.GetDefectTypeIDStr(pcs_def));
					}
					sw.Write("\r\n");
				}
			}
			catch
			{
			}
			finally
			{
				if (sw != null)
				{
					sw.Close();
				}
			}
		}
	}



	/// <summary>
	/// Tuning values for learning and inspection with built-in defaults; Load and Save map them one
	/// to one onto named INI sections.
	/// </summary>
	public class aoiProcessParam
	{
		// LearnStrip
		public int PanelSearchRange = 500;
		public int UnitSplitOverlap = 200;
		// LearnLayer
		public double CircleCompactness = 1.2;
		public int ThinThickness = 50;
		public int PadAreaThd = 40000;
		public double PadElongationThd = 10;
		// LearnEdge
		public double PolygonSimplifyDistThd = 1.2;
		public double EdgeMinLength = 20;
		public double EdgeEndPointReflexAngle = 270;
		public double EdgeEndPointInferiorLightAngle = 160;
		public double EdgeEndPointInferiorMidiumAngle = 92;
		public double EdgeEndPointInferiorHeavyAngle = 70;
		// LearnLine
		public int LineWidthMinWidth = 5;
		public int LineWidthMaxWidth = 100;
		public double LineWidthMinLength = 20;
		public int LineWidthFilterEndPointDist = 4;
		public int LineWidthExamExrendDiffDist = 6;
		public int LineDistMinWidth = 5;
		public int LineDistMaxWidth = 100;
		public double LineDistMinLength = 20;
		public int LineDistFilterEndPointDist = 4;
		public int LineDistExamExrendDiffDist = 6;
		// Inspect
		public bool IsMergeDefect = true;
		public bool IsDebugDefectInfo = false;
		public int MergeDefectDistance = 20;
		public int MergeMaxSize = 2000;
		// InspectLayer
		public int LayerRelativeSize = 500;
		// InspectEdge
		public int EdgeTestSampleNum = 3;
		public int EdgeTestInflate = 3;
		public int EdgeMergeDist = 3;
		public int EdgeTestGap = 3;
		public int EdgeAdjustOffsetTestGap = 10;
		public int EdgeContinueThd = 1;
		// InspectLine
		public int LineWidthTestInflate = 3;
		public int LineWidthTestGap = 5;
		public int LineDistTestInflate = 3;
		public int LineDistTestGap = 5;
		// InspectShort
		public int ShortLinkInfalte = 1;
		public int ShortFilterSize = 2;

		/// <summary>
		/// Returns false without changing any field if the file cannot be loaded; otherwise every
		/// field is overwritten from the file.
		/// </summary>
		public bool Load(string file)
		{
			IniFile inif = new IniFile();


			if (inif.Load(file) == false)
			{
				return false;
			}


			SectionData mysec = inif["LearnStrip"];
			this.PanelSearchRange = mysec["PanelSearchRange"].ValueInt32;
			this.UnitSplitOverlap = mysec["UnitSplitOverlap"].ValueInt32;

			mysec = inif["LearnLayer"];
			this.CircleCompactness = mysec["CircleCompactness"].ValueDouble;
			this.ThinThickness = mysec["ThinThickness"].ValueInt32;
			this.PadAreaThd = mysec["PadAreaThd"].ValueInt32;
			this.PadElongationThd = mysec["PadElongationThd"].ValueDouble;

			mysec = inif["LearnEdge"];
			this.PolygonSimplifyDistThd = mysec["PolygonSimplifyDistThd"].ValueDouble;
			this.EdgeMinLength = mysec["EdgeMinLength"].ValueDouble;
			this.EdgeEndPointReflexAngle = mysec["EdgeEndPointReflexAngle"].ValueDouble;
			this.EdgeEndPointInferiorLightAngle = mysec["EdgeEndPointInferiorLightAngle"].ValueDouble;
			this.EdgeEndPointInferiorMidiumAngle = mysec["EdgeEndPointInferiorMidiumAngle"].ValueDouble;
			this.EdgeEndPointInferiorHeavyAngle = mysec["EdgeEndPointInferiorHeavyAngle"].ValueDouble;
			// The line width and line distance learning values live in the LearnEdge section,
			// matching where Save writes them.
			this.LineWidthMinWidth = mysec["LineWidthMinWidth"].ValueInt32;
			this.LineWidthMaxWidth = mysec["LineWidthMaxWidth"].ValueInt32;
			this.LineWidthMinLength = mysec["LineWidthMinLength"].ValueDouble;
			this.LineWidthFilterEndPointDist = mysec["LineWidthFilterEndPointDist"].ValueInt32;
			this.LineWidthExamExrendDiffDist = mysec["LineWidthExamExrendDiffDist"].ValueInt32;
			this.LineDistMinWidth = mysec["LineDistMinWidth"].ValueInt32;
			this.LineDistMaxWidth = mysec["LineDistMaxWidth"].ValueInt32;
			this.LineDistMinLength = mysec["LineDistMinLength"].ValueDouble;
			this.LineDistFilterEndPointDist = mysec["LineDistFilterEndPointDist"].ValueInt32;
			this.LineDistExamExrendDiffDist = mysec["LineDistExamExrendDiffDist"].ValueInt32;

			// Merge
			mysec = inif["Inspect"];
			this.IsMergeDefect = mysec["IsMergeDefect"].ValueBoolean;
			this.IsDebugDefectInfo = mysec["IsDebugDefectInfo"].ValueBoolean;
			this.MergeDefectDistance = mysec["MergeDefectDistance"].ValueInt32;
			this.MergeMaxSize = mysec["MergeMaxSize"].ValueInt32;

			mysec = inif["InspectLayer"];
			this.LayerRelativeSize = mysec["LayerRelativeSize"].ValueInt32;

			// Edge
			mysec = inif["InspectEdge"];
			this.EdgeTestSampleNum = mysec["EdgeTestSampleNum"].ValueInt32;
			this.EdgeTestInflate = mysec["EdgeTestInflate"].ValueInt32;
			this.EdgeMergeDist = mysec["EdgeMergeDist"].ValueInt32;
			this.EdgeTestGap = mysec["EdgeTestGap"].ValueInt32;
			this.EdgeAdjustOffsetTestGap = mysec["EdgeAdjustOffsetTestGap"].ValueInt32;
			this.EdgeContinueThd = mysec["EdgeContinueThd"].ValueInt32;

			// Line
			this.LineWidthTestInflate = mysec["LineWidthTestInflate"].ValueInt32;
			this.LineWidthTestGap = mysec["LineWidthTestGap"].ValueInt32;
			this.LineDistTestInflate = mysec["LineDistTestInflate"].ValueInt32;
			this.LineDistTestGap = mysec["LineDistTestGap"].ValueInt32;

			// ShortOpen
			mysec = inif["InspectShort"];
			this.ShortLinkInfalte = mysec["ShortLinkInfalte"].ValueInt32;
			this.ShortFilterSize = mysec["ShortFilterSize"].ValueInt32;

			return true;
		}
		/// <summary>
		/// Builds a fresh INI from the current fields, using the same sections and keys Load reads,
		/// so a saved file loads back into the same values.
		/// </summary>
		public bool Save(string file)
		{
			IniFile inif = new IniFile();

			SectionData mysec = inif["LearnStrip"];
			mysec["PanelSearchRange"].ValueInt32 = this.PanelSearchRange;
			mysec["UnitSplitOverlap"].ValueInt32 = this.UnitSplitOverlap;

			mysec = inif["LearnLayer"];
			mysec["CircleCompactness"].ValueDouble = this.CircleCompactness;
			mysec["ThinThickness"].ValueInt32 = this.ThinThickness;
			mysec["PadAreaThd"].ValueInt32 = this.PadAreaThd;
			mysec["PadElongationThd"].ValueDouble = this.PadElongationThd;


			mysec = inif["LearnEdge"];
			mysec["PolygonSimplifyDistThd"].ValueDouble = this.PolygonSimplifyDistThd;
			mysec["EdgeMinLength"].ValueDouble = this.EdgeMinLength;
			mysec["EdgeEndPointReflexAngle"].ValueDouble = this.EdgeEndPointReflexAngle;
			mysec["EdgeEndPointInferiorLightAngle"].ValueDouble = this.EdgeEndPointInferiorLightAngle;
			mysec["EdgeEndPointInferiorMidiumAngle"].ValueDouble = this.EdgeEndPointInferiorMidiumAngle;
			mysec["EdgeEndPointInferiorHeavyAngle"].ValueDouble = this.EdgeEndPointInferiorHeavyAngle;

			mysec["LineWidthMinWidth"].ValueInt32 = this.LineWidthMinWidth;
			mysec["LineWidthMaxWidth"].ValueInt32 = this.LineWidthMaxWidth;
			mysec["LineWidthMinLength"].ValueDouble = this.LineWidthMinLength;
			mysec["LineWidthFilterEndPointDist"].ValueInt32 = this.LineWidthFilterEndPointDist;
			mysec["LineWidthExamExrendDiffDist"].ValueInt32 = this.LineWidthExamExrendDiffDist;
			mysec["LineDistMinWidth"].ValueInt32 = this.LineDistMinWidth;
			mysec["LineDistMaxWidth"].ValueInt32 = this.LineDistMaxWidth;
			mysec["LineDistMinLength"].ValueDouble = this.LineDistMinLength;
			mysec["LineDistFilterEndPointDist"].ValueInt32 = this.LineDistFilterEndPointDist;
			mysec["LineDistExamExrendDiffDist"].ValueInt32 = this.LineDistExamExrendDiffDist;

			// Merge
			mysec = inif["Inspect"];
			mysec["IsMergeDefect"].ValueBoolean = this.IsMergeDefect;
			mysec["IsDebugDefectInfo"].ValueBoolean = this.IsDebugDefectInfo;
			mysec["MergeDefectDistance"].ValueInt32 = this.MergeDefectDistance;
			mysec["MergeMaxSize"].ValueInt32 = this.MergeMaxSize;

			mysec = inif["InspectLayer"];
			mysec["LayerRelativeSize"].ValueInt32 = this.LayerRelativeSize;

			// Edge
			mysec = inif["InspectEdge"];
			mysec["EdgeTestSampleNum"].ValueInt32 = this.EdgeTestSampleNum;
			mysec["EdgeTestInflate"].ValueInt32 = this.EdgeTestInflate;
			mysec["EdgeMergeDist"].ValueInt32 = this.EdgeMergeDist;
			mysec["EdgeTestGap"].ValueInt32 = this.EdgeTestGap;
			mysec["EdgeAdjustOffsetTestGap"].ValueInt32 = this.EdgeAdjustOffsetTestGap;
			mysec["EdgeContinueThd"].ValueInt32 = this.EdgeContinueThd;

			// Line
			mysec["LineWidthTestInflate"].ValueInt32 = this.LineWidthTestInflate;
			mysec["LineWidthTestGap"].ValueInt32 = this.LineWidthTestGap;
			mysec["LineDistTestInflate"].ValueInt32 = this.LineDistTestInflate;
			mysec["LineDistTestGap"].ValueInt32 = this.LineDistTestGap;

			// ShortOpen
			mysec = inif["InspectShort"];
			mysec["ShortLinkInfalte"].ValueInt32 = this.ShortLinkInfalte;
			mysec["ShortFilterSize"].ValueInt32 = this.ShortFilterSize;

			// The result of the file save is returned directly.
			return inif.Save(file);
		}
	}
}
