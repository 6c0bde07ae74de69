/*
 * Makes a uniquely named folder under the system temp path when constructed and deletes it, with
 * its contents, on Dispose.
 */
using System;
using System.IO;

namespace YearlyTimerSetup.Tests
{
    public class TempFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "yts-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }
}
