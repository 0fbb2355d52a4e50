/*
 * Keeps one production run's pass/fail result per panel and writes it to an INI log or reads it
 * back. Results go into PanelReulstMap through SetPanelResult, and the OK and NG counts are worked
 * out from that map on each read. SaveLog and LoadLog build the file path from Date, RecipeName
 * and LotID, so those must be set before either call.
 */
using System;
using System.Collections.Generic;
using mjUtility.IniF;

namespace AOIKernel
{
    public class aoiProduceInfo
    {
        string m_log_path;

        public aoiProduceMode Mode;
        public DateTime Date;
        public string RecipeName;
        public string LotID;
        public int PanelNum;
        /// <summary>
        /// Counted by scanning the map on every access; PanelNum is set separately and is not
        /// derived from the map.
        /// </summary>
        public int PanelOkNum
        {
            get 
            {
                int num = 0;
                foreach (var info in PanelReulstMap)
                {
                    if (info.Value == aoiProcessPanelResult.OK) num++;
                }
                return num;
            }
        }
        public int PanelNgNum
        {
            get
            {
                int num = 0;
                foreach (var info in PanelReulstMap)
                {
                    if (info.Value == aoiProcessPanelResult.NG) num++;
                }
                return num;
            }
        }
        public Dictionary<int, aoiProcessPanelResult> PanelReulstMap = new Dictionary<int, aoiProcessPanelResult>();

        public aoiProduceInfo(string log_path)
        {
            m_log_path = log_path;
        }

        /// <summary>
        /// A repeated panel id overwrites its earlier result, so each panel is counted once in the
        /// totals.
        /// </summary>
        public void SetPanelResult(int pnl_id, aoiProcessPanelResult res)
        {
            if (PanelReulstMap.ContainsKey(pnl_id))
            {
                PanelReulstMap[pnl_id] = res;
            }
            else PanelReulstMap.Add(pnl_id, res);
        }

        public void SaveLog()
        {
            // Path pattern is log_path\yyyyMMdd\RecipeName_LotID.ini.
            string file = string.Format("{0}\\{1}\\{2}_{3}.ini", m_log_path, Date.ToString("yyyyMMdd"), RecipeName, LotID);
            IniFile log = new IniFile();
            // Loading first means keys that this method does not write are kept in the saved file.
            log.Load(file);

            SectionData infoSec = log["Info"];
            infoSec["RecipeName"].ValueString = RecipeName;
            infoSec["LotID"].ValueString = LotID;
            infoSec["ProduceMode"].ValueString = Mode.ToString();
            // On repeated saves of the same lot the first StartTime stays, while FinalTime is
            // updated each time.
            if (!infoSec.IsKeyExists("StartTime"))
            {
                infoSec["StartTime"].ValueDateTime = Date;
            }
            infoSec["FinalTime"].ValueDateTime = DateTime.Now;

            infoSec["PanelNum"].ValueInt32 = PanelNum;
            infoSec["PanelOkNum"].ValueInt32 = PanelOkNum;
            infoSec["PanelNgNum"].ValueInt32 = PanelNgNum;
            SectionData resultSec = log["Result"];
            foreach (var info in PanelReulstMap)
            {
                // The key name is the panel id and the value is the result's integer enum value.
                resultSec[info.Key.ToString()].ValueInt32 = (int)info.Value;
            }

            log.Save(file);
        }

        public void LoadLog()
        {
            string file = string.Format("{0}\\{1}\\{2}_{3}.ini", m_log_path, Date.ToString("yyyyMMdd"), RecipeName, LotID);
            IniFile log = new IniFile();
            log.Load(file);
            // Only the Result section is read back; the Info fields of this object are left
            // unchanged.
            PanelReulstMap.Clear();
            SectionData resultSec = log["Result"];
            foreach (KeyData key in resultSec.Keys)
            {
                int pnl;                
                // If the key name or value is not a number, TryParse leaves 0.
                int.TryParse(key.Name, out pnl);
                int result;
                int.TryParse(key.Value, out result);
                PanelReulstMap.Add(pnl, (aoiProcessPanelResult)result);
            }
        }
    }
}
