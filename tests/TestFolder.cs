using System;
using System.IO;
using Xunit;

// aoiKernel.Initial sets the static aoiProcess resolutions, which several tests set and read: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AOIKernel.Tests
{
    /// <summary>
    /// A temporary folder for one test, removed at dispose. Its path is absolute, as MONO_IOMAP needs.
    /// </summary>
    public sealed class TestFolder : IDisposable
    {
        public readonly string Path;

        public TestFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "aoik_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        /// <summary>
        /// The path of a name inside the folder, written with backslashes as the kernel writes its paths.
        /// </summary>
        public string File(string name)
        {
            return (Path + "\\" + name).Replace('/', '\\');
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
