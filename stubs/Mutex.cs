// Stand-in for System.Threading.Mutex's named mutex, compiled only off Windows: Mono keeps a named
// mutex inside its own process, so a second copy of the program would get one of its own. Here the
// name is a lock file in the temporary folder, held (flock) while the mutex is owned, which every
// process of the user sees. Only what the program calls: it asks to own the mutex as it makes it.
using System;
using System.IO;
using System.Runtime.InteropServices;

class Mutex : IDisposable
{
    const int O_RDWR = 2, O_CREAT = 0x40, LOCK_EX = 2, LOCK_NB = 4, LOCK_UN = 8;
    [DllImport("libc")] static extern int open(string path, int flags, int mode);
    [DllImport("libc")] static extern int flock(int fd, int operation);
    [DllImport("libc")] static extern int close(int fd);

    readonly int fd;

    // The first process to hold the lock is the one that made the mutex, and owns it.
    public Mutex(bool initiallyOwned, string name, out bool createdNew)
    {
        fd = open(Path.Combine(Path.GetTempPath(), name + ".lock"), O_RDWR | O_CREAT, Convert.ToInt32("666", 8));
        createdNew = fd >= 0 && flock(fd, LOCK_EX | LOCK_NB) == 0;
    }

    public void ReleaseMutex() { flock(fd, LOCK_UN); }

    public void Dispose() { if (fd >= 0) close(fd); }
}
