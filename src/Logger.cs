/*
 * Appends lines of text to one log file, each line optionally prefixed with a local timestamp. The
 * constructor creates the file if needed, empties it and keeps only the path. Each Write reopens
 * the file in append mode under a lock, writes one line and closes it, so no handle stays open
 * between calls.
 */
using System;
using System.IO;

namespace ZR6ArchiveUpdate
{
    public class Logger
    {
        private String m_filename ;
        public Logger(String filename)
        {            
            FileStream fs = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.Write);
            StreamWriter fp = new StreamWriter(fs);
            fp.Close();
            // Truncate needs the file to exist, which the OpenOrCreate pass above ensures.
            fs = new FileStream(filename, FileMode.Truncate, FileAccess.Write);
            fp = new StreamWriter(fs);
            fp.Close();            
            m_filename = filename;
        }

        public void Write(bool useDate,String text)
        {
            // Serializes callers sharing this instance so their lines do not interleave.
            lock (this)
            {            
                FileStream fs = new FileStream(m_filename, FileMode.Append, FileAccess.Write);
                StreamWriter fp = new StreamWriter(fs);
                // Closed even when the write fails, so the file is not left open.
                try
                {
                    if (useDate == true)
                    {
                        DateTime t = DateTime.Now;
                        // Builds "year/month/day hour:minute:second.millisecond; " with zero
                        // padding, so 5 ms is written as "005".
                        string str = string.Format("{0:0000}/", t.Year);
                        str = str + String.Format("{0:00}/", t.Month);
                        str = str + String.Format("{0:00} ", t.Day);
                        str = str + String.Format("{0:00}:", t.Hour);
                        str = str + String.Format("{0:00}:", t.Minute);
                        str = str + String.Format("{0:00}.", t.Second);
                        str = str + String.Format("{0:000}; ", t.Millisecond);
                        fp.WriteLine(str + text);
                    }
                    else
                    {
                        fp.WriteLine (text) ;
                    }
                }
                finally
                {
                    fp.Close();
                }
            }
        }
    }
}
