// Replacement written for this project (compile skeleton; filled in by the replacement work).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Matrox.MatroxImagingLibrary;

namespace mjUtility.IniF
{
    public class IniFile
    {
        public IniFile() { }
        public bool Load(string file) { throw new NotImplementedException(); }
        public bool Save(string file) { throw new NotImplementedException(); }
        public SectionData this[string section_name] { get { throw new NotImplementedException(); } }
    }

    public class SectionData
    {
        public bool IsKeyExists(string key_name) { throw new NotImplementedException(); }
        public IEnumerable<KeyData> Keys { get; set; }
        public KeyData this[string key_name] { get { throw new NotImplementedException(); } }
    }

    public class KeyData
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public bool ValueBoolean { get; set; }
        public DateTime ValueDateTime { get; set; }
        public double ValueDouble { get; set; }
        public int ValueInt32 { get; set; }
        public Point ValuePoint { get; set; }
        public PointF ValuePointF { get; set; }
        public PointF[] ValuePointFArray { get; set; }
        public Rectangle ValueRectangle { get; set; }
        public float ValueSingle { get; set; }
        public Size ValueSize { get; set; }
        public string ValueString { get; set; }
    }

}
