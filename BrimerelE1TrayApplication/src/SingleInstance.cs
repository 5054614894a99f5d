using System.IO;

namespace Brimerel.E1.SingleInstanceMgmt
{
    /// <summary>
    /// Keeps the tray program to one running instance per user: the running instance holds an
    /// exclusive lock on a file in the temp folder from Start until Stop or its end.
    /// </summary>
    public static class SingleInstance
    {
        private static readonly string LockPath = Path.Combine(Path.GetTempPath(), "BrimerelE1TrayApplication.lock");

        private static FileStream _lockFile;

        /// <summary>
        /// Takes the lock; false when another instance holds it.
        /// </summary>
        public static bool Start()
        {
            FileStream lockFile = null;
            try
            {
                lockFile = new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // The region lock also holds across processes where the share mode is only
                // checked within one process.
                lockFile.Lock(0, 1);
                _lockFile = lockFile;
                return true;
            }
            catch (IOException)
            {
                lockFile?.Dispose();
                return false;
            }
        }

        /// <summary>
        /// Releases the lock, so another instance can start.
        /// </summary>
        public static void Stop()
        {
            _lockFile?.Dispose();
            _lockFile = null;
        }
    }
}
