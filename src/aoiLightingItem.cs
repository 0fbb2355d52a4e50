/*
 * Holds three integer lighting intensities under a name and round-trips them through the
 * "Lighting" section of an INI file. Load takes the name from the file name without its extension,
 * and Save writes "<path>\<Name>.ini", so Name must be set before saving.
 */
using mjUtility.IniF;

namespace AOIKernel
{
    /// <summary>
    /// 曝光参数
    /// </summary>
    public class aoiLightingItem
    {
        public string Name;
        public int LightingBack;    //环光
        public int LightingFront1;  //OBL1
        public int LightingFront2;  //OBL2

        /// <summary>
        /// Returns false as soon as the file fails to load, leaving every field unchanged;
        /// otherwise it reads the three intensities and then the name.
        /// </summary>
        public bool Load(string file)
        {
            IniFile ini = new IniFile();
            if (!ini.Load(file)) return false;

            SectionData sec = ini["Lighting"];
            LightingBack = sec["Back"].ValueInt32;
            LightingFront1 = sec["Front1"].ValueInt32;
            LightingFront2 = sec["Front2"].ValueInt32;
            Name = System.IO.Path.GetFileNameWithoutExtension(file);

            return true;
        }

        public bool Save(string path)
        {
            string file = string.Format(@"{0}\{1}.ini", path, Name);
            IniFile ini = new IniFile();

            SectionData sec = ini["Lighting"];
            sec["Back"].ValueInt32 = LightingBack;
            sec["Front1"].ValueInt32 = LightingFront1;
            sec["Front2"].ValueInt32 = LightingFront2;

            return ini.Save(file);
        }
    }
}
