/*
 * Backend that keeps recent messages in a fixed ring buffer, with each message's lines joined into
 * one string. Writes move from the last slot downward and wrap, so once the buffer is full the
 * newest message overwrites the oldest. Reads copy the buffer under a lock, rotated to start at
 * the newest entry, and drop unused slots.
 */
using System;
using System.Linq;


namespace bralatra.logging
{
    public class MemoryLogger : ILoggingBackend
    {
        public struct LogEntry
        {
            public LogLevel LogLevel;
            public String Lines;
        }

        public LogLevel MaxLogLevel { get; set; } = LogLevel.INFO;
        LogEntry[] Entries = new LogEntry[256];
        /// <summary>
        /// Index of the slot the next message goes into; it starts at the last slot.
        /// </summary>
        int CurrentLogPointer = 255;

        public MemoryLogger()
        {
        }
        
        /// <summary>
        /// bufferLength must be at least 1, since the first write uses index Length - 1.
        /// </summary>
        public MemoryLogger(Int32 bufferLength)
        {
            Entries = new LogEntry[bufferLength];
            CurrentLogPointer = Entries.Length - 1;
        }

        public LogLevel MinLogLevel { get; set; }

        public void Message(LogLevel logLevel, String[] lines)
        {
            lock (this)
            {
                Entries[CurrentLogPointer].LogLevel = logLevel;
                Entries[CurrentLogPointer].Lines = String.Join("\n", lines);
                CurrentLogPointer = NextLogPointer;
            }
        }

        public LogEntry[] GetLogEntries()
        {
            lock (this)
            {
                LogEntry[] linesCopy = new LogEntry[Entries.Length];
                // Trace with length 4: A, B, C and D land in slots 3, 2, 1 and 0, and the pointer
                // wraps back to 3, so the array is already newest first: D, C, B, A.
                if (CurrentLogPointer == Entries.Length - 1)
                {
                    Array.Copy(Entries, linesCopy, Entries.Length);
                }
                else
                {
                    // copy up to the end
                    Array.Copy(Entries, PreviousLogPointer, linesCopy, 0, Entries.Length - PreviousLogPointer);
                    // copy the beginning
                    Array.Copy(Entries, 0, linesCopy, Entries.Length-PreviousLogPointer, PreviousLogPointer);
                }
                // After only A and B, PreviousLogPointer is 2, so slots 2–3 (B, A) come first and
                // the empty slots 0–1 are dropped here.
                return linesCopy.Where(x => x.Lines != null).ToArray();
            }
        }

        public LogEntry[] GetLogEntries(LogLevel maxLogLevel)
        {
            lock (this)
            {
                LogEntry[] linesCopy = new LogEntry[Entries.Length];
                if (CurrentLogPointer == Entries.Length - 1)
                {
                    Array.Copy(Entries, linesCopy, Entries.Length);
                }
                else
                {
                    // copy up to the end
                    Array.Copy(Entries, PreviousLogPointer, linesCopy, 0, Entries.Length - PreviousLogPointer);
                    // copy the beginning
                    Array.Copy(Entries, 0, linesCopy, Entries.Length - PreviousLogPointer, PreviousLogPointer);
                }
                // Keeps levels at or below maxLogLevel: WARNING keeps FATAL, CONSOLE, ERROR and
                // WARNING but drops NOTICE.
                return linesCopy.Where(x => (x.Lines != null)&&(maxLogLevel>=x.LogLevel)).ToArray();
            }
        }

        private int NextLogPointer
        {
            get
            {
                Int32 pointer = CurrentLogPointer;
                pointer--;
                if (pointer < 0) pointer = Entries.Length - 1;
                return pointer;
            }
        }

        /// <summary>
        /// The most recently written slot, one above the write pointer.
        /// </summary>
        private int PreviousLogPointer
        {
            get
            {
                Int32 pointer = CurrentLogPointer;
                pointer++;
                if (pointer >= Entries.Length) pointer = 0;
                return pointer;
            }
        }

    }

}
