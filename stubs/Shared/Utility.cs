// Replaces the maker's shared library (Shared.Utility): file system helpers and long running threads.
using System.IO;

namespace Shared.Utility
{
    public static class Filesystem
    {
        public static void RemoveFolder(string path, bool recursive) => Directory.Delete(path, recursive);

        /// <summary>
        /// Deletes the files of the folder, and with recursive those of its subfolders too; the
        /// folders stay. A missing folder has nothing to delete.
        /// </summary>
        public static void RemoveFilesInFolder(this string folder, bool recursive)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            foreach (var file in Directory.GetFiles(folder, "*", option))
            {
                File.Delete(file);
            }
        }
    }
}

namespace Shared.Utility.Thread
{
    public class LongThreadHandle
    {
        private readonly System.Threading.Thread _thread;

        internal LongThreadHandle(System.Threading.Thread thread)
        {
            _thread = thread;
        }

        public void Wait() => _thread.Join();
    }

    public static class LongThread
    {
        public static LongThreadHandle Run(System.Action action, string name)
        {
            var thread = new System.Threading.Thread(() => action()) { IsBackground = true, Name = name };
            thread.Start();
            return new LongThreadHandle(thread);
        }
    }
}
