using System;
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Logging;

namespace ChamberMod
{
    // writes every log line to a file under the BepInEx folder with the seconds since
    // start and the gap to the previous line, to see what makes startup slow.
    internal sealed class ChamberStartTimer : ILogListener, IDisposable
    {
        /// <summary>
        /// Seconds already gone at creation, so the first column counts from the caller's start
        /// point rather than from this object.
        /// </summary>
        private readonly float offset;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly StreamWriter writer;
        /// <summary>
        /// Starts at 0, so the first line's gap equals its own time.
        /// </summary>
        private double last;

        private ChamberStartTimer(float secondsSinceStart, string path)
        {
            offset = secondsSinceStart;
            // The file is overwritten each run. AutoFlush puts each line in the file as it is
            // written, so the timings are there even if startup stops partway.
            writer = new StreamWriter(path, append: false) { AutoFlush = true };
            writer.WriteLine("seconds  gap  source: line");
        }

        internal static ChamberStartTimer Start(float secondsSinceStart)
        {
            var timer = new ChamberStartTimer(secondsSinceStart, Path.Combine(Paths.BepInExRootPath, "ChamberStartTimings.log"));
            Logger.Listeners.Add(timer);
            return timer;
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            // long lines are cut to 200 characters so a large log entry doesn't slow the
            // writes being timed
            var data = eventArgs.Data?.ToString() ?? string.Empty;
            lock (writer)
            {
                // read and kept under the lock, so each gap is to the line written just before
                var now = offset + clock.Elapsed.TotalSeconds;
                writer.WriteLine($"{now,7:F2} {now - last,6:F2}  {eventArgs.Source.SourceName}: {(data.Length > 200 ? data.Substring(0, 200) : data)}");
                last = now;
            }
        }

        public void Dispose()
        {
            // Unhooked before the writer is disposed.
            Logger.Listeners.Remove(this);
            lock (writer)
            {
                writer.Dispose();
            }
        }
    }
}
