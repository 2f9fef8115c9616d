using System;
using System.IO;

namespace TAB.Client.Utils
{
    /// <summary>
    /// The service's trace: one time-stamped line a message. With a null writer nothing is written.
    /// </summary>
    public class Log
    {
        private readonly TextWriter writer;
        // The timeout and security-dialog timers trace from other threads.
        private readonly Object writeLock = new Object();

        /// <summary>
        /// Traces to the given writer, or nowhere when it is null.
        /// </summary>
        public Log(TextWriter writer)
        {
            this.writer = writer;
        }

        /// <summary>
        /// Writes the time and the message as one line, and flushes it so a watcher sees it at once.
        /// </summary>
        public void Trace(String message)
        {
            if (writer == null)
                return;
            lock (writeLock)
            {
                writer.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + message);
                writer.Flush();
            }
        }
    }
}
