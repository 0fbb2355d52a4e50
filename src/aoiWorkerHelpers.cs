/*
 * Defines two event argument types and a folder-path settings holder. One event type carries a
 * captured image's IDs, size, pitch and raw pointer; the other carries a procedure identity and a
 * text message. The settings class fills its paths from an INI section and builds three subfolder
 * paths from them when each is read.
 */
using System;
using System.Drawing.Imaging;
using mjAutomationTools;
using mjUtility;
using Matrox.MatroxImagingLibrary;
using IniF = mjUtility.IniF;

namespace AOIKernel
{
	#region 辅助类

	/// <summary>
	/// Plain public fields filled once by the constructor; ImagePtr is handed on as a raw address,
	/// with the size and pitch fields describing the buffer.
	/// </summary>
	public class CaptureDoneEventArgs : System.EventArgs
	{
		public int ImageID;
		public int ImageXID;
		public int ImageYID;
		public int ImageWidth;
		public int ImageHeight;
		public int ImagePitch;
		public IntPtr ImagePtr;

		public CaptureDoneEventArgs(int image_id, int image_x_id, int image_y_id,
									int image_width, int image_height, int image_pitch,
									IntPtr image_ptr)
		{
			ImageID = image_id;
			ImageXID = image_x_id;
			ImageYID = image_y_id;
			ImageWidth = image_width;
			ImageHeight = image_height;
			ImagePitch = image_pitch;
			ImagePtr = image_ptr;
		}
	}

	/// <summary>
	/// Pairs a procedure identity with a text message.
	/// </summary>
	public class ProcedureMessageEventArgs : System.EventArgs
	{
		public aoiProcedureDefine Procedure;
		public string Message;

		public ProcedureMessageEventArgs(aoiProcedureDefine procedure, string msg)
		{
			Procedure = procedure;
			Message = msg;
		}
	}

	public class aoiSettingFS
	{
		public string InfoPath;
		public string CAMRecipePath;
		public string RecipePath;
		public string ResultPath;
		public string LogPath;
		public string UserInfoPath;
		public string OfflineDataPath;
		public string PrintScreenPath;
		public string GrabPath;
		public string TemplatePath;
		public string DebugPath;
		/// <summary>
		/// Built on every read, so it follows later changes to TemplatePath; for example, a
		/// TemplatePath of D:\T gives D:\T\Lighting.
		/// </summary>
		public string LightingmTemplatePath
		{
			get { return string.Format("{0}\\Lighting", this.TemplatePath); }
		}
		public string InspParamTemplatePath
		{
			get { return string.Format("{0}\\InspParam", this.TemplatePath); }
		}

		public string DebugLearnPath
		{
			get { return string.Format("{0}\\Learn", this.DebugPath); }
		}

		/// <summary>
		/// Reads eleven string values by key from the section; the three derived paths are not
		/// stored but computed from TemplatePath and DebugPath.
		/// </summary>
		public void Load(IniF.SectionData sec_data)
		{
			this.InfoPath = sec_data["InfoPath"].ValueString;
			this.CAMRecipePath = sec_data["CAMRecipePath"].ValueString;
			this.RecipePath = sec_data["RecipePath"].ValueString;
			this.ResultPath = sec_data["ResultPath"].ValueString;
			this.LogPath = sec_data["LogPath"].ValueString;
			this.UserInfoPath = sec_data["UserInfoPath"].ValueString;
			this.OfflineDataPath = sec_data["OfflineDataPath"].ValueString;
			this.PrintScreenPath = sec_data["PrintScreenPath"].ValueString;
			this.GrabPath = sec_data["GrabPath"].ValueString;

			this.TemplatePath = sec_data["TemplatePath"].ValueString;
			this.DebugPath = sec_data["DebugPath"].ValueString;
		}
	}
	#endregion
}
