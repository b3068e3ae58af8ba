/*
 * Appends one line per call to the file at logPath, built from a timestamp, the header and the
 * message, reopening the file each time; a failed write only prints a console notice.
 */
using System;
using System.IO;

namespace AlroNix
{
    class LogWriter
    {
        public void Log(string msgHeader, string msg, string logPath)
        {
            try
            {
                using (StreamWriter w = File.AppendText(logPath))
                {
                    w.WriteLine("{0}: {1} {2}", DateTime.Now.ToString("MM-dd-yyyy hh:mm:ss tt"), msgHeader, msg);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error writing to log file.");
            }
        }
    }
}
