// Replacement of the maker's mjUtility INI files (IniF), written for this project.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;

namespace mjUtility.IniF
{
    /// <summary>
    /// An INI file: "[Section]" lines, "Key=Value" lines and ";" comment lines, UTF-8. Names and values
    /// are trimmed, names are case-insensitive, and sections and keys keep their order on save.
    /// Indexing a section or key that does not exist creates it empty.
    /// </summary>
    public class IniFile
    {
        private readonly List<SectionData> m_sections = new List<SectionData>();
        private readonly Dictionary<string, SectionData> m_section_map = new Dictionary<string, SectionData>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Replaces the contents with the file's. False when the file is missing or cannot be read;
        /// the contents are then unchanged. Lines before the first section are ignored.
        /// </summary>
        public bool Load(string file)
        {
            string[] lines;
            try
            {
                if (!File.Exists(file))
                {
                    return false;
                }
                lines = File.ReadAllLines(file, Encoding.UTF8);
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }

            m_sections.Clear();
            m_section_map.Clear();
            SectionData sec = null;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';')
                {
                    continue;
                }
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    sec = this[line.Substring(1, line.Length - 2).Trim()];
                    continue;
                }
                int eq = line.IndexOf('=');
                if (sec != null && eq > 0)
                {
                    sec[line.Substring(0, eq).Trim()].Value = line.Substring(eq + 1).Trim();
                }
            }
            return true;
        }

        /// <summary>
        /// Writes every section and key in order, creating the folder. False when writing fails.
        /// </summary>
        public bool Save(string file)
        {
            var sb = new StringBuilder();
            foreach (SectionData sec in m_sections)
            {
                sb.Append('[').Append(sec.Name).Append("]\r\n");
                foreach (KeyData key in sec.Keys)
                {
                    sb.Append(key.Name).Append('=').Append(key.Value).Append("\r\n");
                }
            }
            try
            {
                string dir = Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public SectionData this[string section_name]
        {
            get
            {
                SectionData sec;
                if (!m_section_map.TryGetValue(section_name, out sec))
                {
                    sec = new SectionData(section_name);
                    m_section_map.Add(section_name, sec);
                    m_sections.Add(sec);
                }
                return sec;
            }
        }
    }

    public class SectionData
    {
        private readonly List<KeyData> m_keys = new List<KeyData>();
        private readonly Dictionary<string, KeyData> m_key_map = new Dictionary<string, KeyData>(StringComparer.OrdinalIgnoreCase);

        internal SectionData(string name)
        {
            Name = name;
        }

        internal string Name { get; private set; }

        public bool IsKeyExists(string key_name)
        {
            return m_key_map.ContainsKey(key_name);
        }

        /// <summary>
        /// The keys in file order.
        /// </summary>
        public IEnumerable<KeyData> Keys { get { return m_keys; } }

        public KeyData this[string key_name]
        {
            get
            {
                KeyData key;
                if (!m_key_map.TryGetValue(key_name, out key))
                {
                    key = new KeyData(key_name);
                    m_key_map.Add(key_name, key);
                    m_keys.Add(key);
                }
                return key;
            }
        }
    }

    /// <summary>
    /// One key. The typed properties convert its text in invariant culture; text that does not convert
    /// reads as 0, false, an empty value or an empty array.
    /// </summary>
    public class KeyData
    {
        private const string DateTimeFormat = "yyyy/MM/dd HH:mm:ss";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private string m_value = "";

        internal KeyData(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public string Value
        {
            get { return m_value; }
            internal set { m_value = value ?? ""; }
        }

        /// <summary>
        /// Written True/False; read also from an integer (non-zero is true).
        /// </summary>
        public bool ValueBoolean
        {
            get
            {
                bool b;
                if (bool.TryParse(m_value, out b))
                {
                    return b;
                }
                return ValueInt32 != 0;
            }
            set { m_value = value ? "True" : "False"; }
        }

        public DateTime ValueDateTime
        {
            get
            {
                DateTime t;
                return DateTime.TryParseExact(m_value, DateTimeFormat, Inv, DateTimeStyles.None, out t) ? t : DateTime.MinValue;
            }
            set { m_value = value.ToString(DateTimeFormat, Inv); }
        }

        public double ValueDouble
        {
            get
            {
                double v;
                return double.TryParse(m_value, NumberStyles.Float, Inv, out v) ? v : 0;
            }
            set { m_value = value.ToString("R", Inv); }
        }

        public int ValueInt32
        {
            get
            {
                int v;
                return int.TryParse(m_value, NumberStyles.Integer, Inv, out v) ? v : 0;
            }
            set { m_value = value.ToString(Inv); }
        }

        public float ValueSingle
        {
            get
            {
                float v;
                return float.TryParse(m_value, NumberStyles.Float, Inv, out v) ? v : 0;
            }
            set { m_value = value.ToString("R", Inv); }
        }

        public string ValueString
        {
            get { return m_value; }
            set { Value = value; }
        }

        /// <summary>W,H</summary>
        public Size ValueSize
        {
            get
            {
                double[] v = ParseNumbers(m_value, 2);
                return new Size((int)v[0], (int)v[1]);
            }
            set { m_value = string.Format(Inv, "{0},{1}", value.Width, value.Height); }
        }

        /// <summary>X,Y</summary>
        public Point ValuePoint
        {
            get
            {
                double[] v = ParseNumbers(m_value, 2);
                return new Point((int)v[0], (int)v[1]);
            }
            set { m_value = string.Format(Inv, "{0},{1}", value.X, value.Y); }
        }

        /// <summary>X,Y</summary>
        public PointF ValuePointF
        {
            get
            {
                double[] v = ParseNumbers(m_value, 2);
                return new PointF((float)v[0], (float)v[1]);
            }
            set { m_value = Join(value); }
        }

        /// <summary>X,Y,W,H</summary>
        public Rectangle ValueRectangle
        {
            get
            {
                double[] v = ParseNumbers(m_value, 4);
                return new Rectangle((int)v[0], (int)v[1], (int)v[2], (int)v[3]);
            }
            set { m_value = string.Format(Inv, "{0},{1},{2},{3}", value.X, value.Y, value.Width, value.Height); }
        }

        /// <summary>X1,Y1;X2,Y2;...</summary>
        public PointF[] ValuePointFArray
        {
            get
            {
                string[] parts = m_value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                var points = new PointF[parts.Length];
                for (int i = 0; i < parts.Length; i++)
                {
                    double[] v = ParseNumbers(parts[i], 2);
                    points[i] = new PointF((float)v[0], (float)v[1]);
                }
                return points;
            }
            set
            {
                var sb = new StringBuilder();
                foreach (PointF pt in value ?? new PointF[0])
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(';');
                    }
                    sb.Append(Join(pt));
                }
                m_value = sb.ToString();
            }
        }

        /// <summary>
        /// The comma-separated numbers of text; all zero unless there are exactly count of them and
        /// each parses.
        /// </summary>
        private static double[] ParseNumbers(string text, int count)
        {
            var result = new double[count];
            string[] parts = text.Split(',');
            if (parts.Length != count)
            {
                return result;
            }
            for (int i = 0; i < count; i++)
            {
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, Inv, out result[i]))
                {
                    return new double[count];
                }
            }
            return result;
        }

        private static string Join(PointF pt)
        {
            return pt.X.ToString("R", Inv) + "," + pt.Y.ToString("R", Inv);
        }
    }
}
