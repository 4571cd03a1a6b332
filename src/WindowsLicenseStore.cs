/*
 * The licence store: the folder Licensing under the engine's data folder, which holds the trial
 * start, the activated key and the certificate the audio engine reads. Acquire takes a
 * machine-wide named mutex so that only one process at a time reads or writes the store; the
 * lease it returns releases the mutex when disposed.
 */
using System;
using System.IO;
using System.Threading;

static class WindowsLicenseStore
{
    internal static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Native31", "Licensing");

    /// <summary>Waits for the store's mutex and holds it until the result is disposed.</summary>
    internal static IDisposable Acquire()
    {
        return new Lease();
    }

    sealed class Lease : IDisposable
    {
        readonly Mutex mutex = new Mutex(false, "Global\\Native31.Licensing");
        internal Lease()
        {
            // A holder that ended without releasing leaves the mutex abandoned; the wait still
            // owns it then.
            try { mutex.WaitOne(); }
            catch (AbandonedMutexException) { }
        }
        public void Dispose()
        {
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
