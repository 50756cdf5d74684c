using System;
using System.IO;

namespace spv40_renrelor
{
    /// <summary>
    /// Appends text to one log file. The lock lets the job thread and the window write to it alike.
    /// </summary>
    class logs
    {
        readonly string log_file;
        readonly object log_lock = new object();

        public logs(string file)
        {
            log_file = file;
        }

        public void write(string text)
        {
            lock (log_lock)
            {
                File.AppendAllText(log_file, text);
            }
        }
    }
}
