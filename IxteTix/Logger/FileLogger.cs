/*
 * Writes timestamped log lines to a file that is appended to, or created if absent, and optionally
 * echoes them to the console. The file is opened shared for reading. Log stamps each entry with
 * the current date and time and flushes after each file write. Close releases the writer and
 * clears the file flag, so later Log calls reach only the console.
 */
using System;
using System.IO;
using System.Text;

namespace IxteTix.Logger
{
    public class FileLogger
    {
        private bool consoleLogger=true;
        public bool fileLogger = true;
        private StreamWriter logWriter;

        /// <summary>
        /// Logs to ixtetix.log in the application's startup folder, with both file and console
        /// output on.
        /// </summary>
        public FileLogger()
        {
            string fileName = System.Windows.Forms.Application.StartupPath + "\\ixtetix.log";
            if (!File.Exists(fileName)) logWriter = new StreamWriter(new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read), Encoding.Default);
            else logWriter = File.AppendText(fileName);
        }

        public FileLogger(string fileName, bool consoleLogger,bool fileLogger)
        {
            this.fileLogger = fileLogger;
            this.consoleLogger = consoleLogger;
            // With both outputs off no file is opened.
            if (!fileLogger && !consoleLogger) return;
            if (!File.Exists(fileName)) logWriter = new StreamWriter(new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read), Encoding.Default);
            else logWriter = File.AppendText(fileName);
        }

        public void Log(string format, object[] args)
        {
            Log(String.Format(format, args));
        }

        public void Log(string entry)
        {
            if (fileLogger)
            {
                logWriter.WriteLine("[{0:yyyy-MM-dd} {1:HH:mm:ss}] {2}", DateTime.Now, DateTime.Now, entry);
                // Flushing after each entry keeps the file current even if the process ends
                // without Close.
                logWriter.Flush();
            }

            if (consoleLogger)
            {
                Console.WriteLine("[{0:yyyy-MM-dd} {1:HH:mm:ss}] {2}", DateTime.Now, DateTime.Now, entry);
            }
        }

        public void Close()
        {
            if (logWriter != null) logWriter.Close();
            fileLogger = false;
        }
    }
}
