// Replacement of the maker's mjUtility file helpers (FS.FileSystem), written for this project.
using System.IO;

namespace mjUtility.FS
{
    /// <summary>
    /// Folder and file helpers. A missing source or target is not an error.
    /// </summary>
    public static class FileSystem
    {
        /// <summary>
        /// Copies the folder tree src_path into dst_path, creating folders and overwriting files; does
        /// nothing when src_path does not exist.
        /// </summary>
        public static void CopyDirectory(string src_path, string dst_path)
        {
            var src = new DirectoryInfo(src_path);
            if (!src.Exists)
            {
                return;
            }
            Directory.CreateDirectory(dst_path);
            foreach (FileInfo file in src.GetFiles())
            {
                file.CopyTo(Path.Combine(dst_path, file.Name), true);
            }
            foreach (DirectoryInfo dir in src.GetDirectories())
            {
                CopyDirectory(dir.FullName, Path.Combine(dst_path, dir.Name));
            }
        }

        /// <summary>
        /// Creates the folder (with its parents), or empties it when it exists.
        /// </summary>
        public static void CreateEmptyDirectory(string path)
        {
            var dir = new DirectoryInfo(path);
            if (!dir.Exists)
            {
                dir.Create();
                return;
            }
            foreach (FileInfo file in dir.GetFiles())
            {
                file.Delete();
            }
            foreach (DirectoryInfo sub in dir.GetDirectories())
            {
                sub.Delete(true);
            }
        }

        /// <summary>
        /// Deletes the folder and everything in it, when it exists.
        /// </summary>
        public static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// Deletes the file, when it exists.
        /// </summary>
        public static void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
