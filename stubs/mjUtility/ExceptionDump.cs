// Replacement of the maker's mjUtility exception log (LogF.ExceptionDump), written for this project.
using System;
using System.IO;

namespace mjUtility.LogF
{
    public static class ExceptionDump
    {
        private static readonly object s_lock = new object();

        /// <summary>
        /// Writes the exception to the console and appends it, with the time, to
        /// Log/Exception_yyyyMMdd.log in the temp folder. Never throws.
        /// </summary>
        public static void DumpToFile(Exception err)
        {
            string text = string.Format("{0:yyyy/MM/dd HH:mm:ss.fff} {1}{2}", DateTime.Now, err, Environment.NewLine);
            Console.Error.Write(text);
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), "Log");
                lock (s_lock)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, string.Format("Exception_{0:yyyyMMdd}.log", DateTime.Now)), text);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
