/*
 * Backend that writes log lines to a text writer over either a named file or a caller's stream.
 * Opening a named file first renames any existing file to a .old backup, replacing an older
 * backup, so one previous run is kept. Each line is flushed as it is written, under a lock on the
 * writer. Dispose releases the writer and the file stream, and later messages then throw.
 */
using System;
using System.IO;


namespace bralatra.logging
{
    public class FileLogger : LoggingBackend, IDisposable
    {
        FileStream fileStream;
        Stream foreignStream;

        TextWriter writer;

        public FileLogger(String filename) 
        {
            openLogFile(filename);
        }

        public FileLogger(Stream stream)
        {
            foreignStream = stream;
            writer = new StreamWriter(foreignStream);
        }

        private void openLogFile(String filename)
        {
            if (File.Exists(filename))
            {
                // For app.log this is app.log.old, deleted first because File.Move fails when the
                // target already exists.
                var bakfile = string.Format("{0}.old", filename);
                if (File.Exists(bakfile))
                    File.Delete(bakfile);
                File.Move(filename, bakfile);
            }
            fileStream = new FileStream(filename, FileMode.Create);
            writer = new StreamWriter(fileStream);
         }

        public void Close()
        {
            if (writer != null)
            {
                writer.Close();
                fileStream?.Close();
            }
        }

        public void Dispose()
        {
            if (writer != null)
            {
                writer.Close();
                writer.Dispose();
                writer = null;
            }
            if (fileStream != null)
            {
                
                fileStream.Close();
                fileStream.Dispose();
                fileStream = null;
            }
        }

        protected override void MessageReceived(LogLevel logLevel, string[] lines)
        {
            if (writer == null)
                throw new ObjectDisposedException("FileLogger has already been disposed");
            lock(writer)
                foreach (var line in lines)
                {
                    writer.WriteLine(line);
                    // Flushing after every line keeps the file current if the process stops
                    // abruptly.
                    writer.Flush();
                }
        }

    }
}
