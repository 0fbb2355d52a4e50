/*
 * Stores the produce mode as an integer in the Used section of a settings INI file; Save writes to
 * the path given to Load.
 */
using mjUtility.IniF;

namespace AOIKernel
{
    public class aoiUsedInfo
    {
        string m_set_file;
        public aoiProduceMode ProduceMode;

        public void Load(string set_file)
        {
            m_set_file = set_file;

            IniFile used = new IniFile();
            used.Load(set_file);
            SectionData usedSec = used["Used"];
            ProduceMode = (aoiProduceMode)usedSec["ProduceMode"].ValueInt32;
        }

        public void Save()
        {
            // A fresh IniFile is used, so the saved file keeps only this one key.
            IniFile used = new IniFile();
            used["Used"]["ProduceMode"].ValueInt32 = (int)ProduceMode;

            used.Save(m_set_file);
        }
    }
}
