/*
 * Turns bytes from a serial port into text lines and hands each line, in order of arrival, to the
 * LineReceived listeners on a dispatcher thread of its own. DataReceived runs on the port's event
 * thread: it splits the incoming bytes at carriage returns and queues each finished line.
 * DataDispatcher then takes the lines off that queue one at a time. Both threads share the line
 * queue and the partial-line buffer under lock(this). Open must run before any line can arrive,
 * and Close stops both the port and the dispatcher. Lines sent and received are logged through
 * Program.storeLogData.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Collections;
using System.Runtime.CompilerServices;

namespace ZR6ArchiveUpdate
{
    class SerialClass
    {
        /// <summary>
        /// Each call carries one received line, without its CR or any LF.
        /// </summary>
        public delegate void SerialLineReceivedEventHandler(object sender, string line);

        private SerialPort serial = new SerialPort();
        private Thread thread = null;
        /// <summary>
        /// Holds the characters received since the last CR; a line may span several DataReceived
        /// calls.
        /// </summary>
        private string buffer = "";

        /// <summary>
        /// Queue of finished lines waiting for the dispatcher, oldest first; guarded by lock(this).
        /// </summary>
        private ArrayList lines = new ArrayList();
        /// <summary>
        /// Manual reset, so it stays set while lines remain queued, and only the dispatcher clears
        /// it, once it finds the queue empty.
        /// </summary>
        private EventWaitHandle dispatch = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Signals the dispatcher thread to stop; Open replaces it with a new handle on each
        /// opening.
        /// </summary>
        private EventWaitHandle kill = new EventWaitHandle(false, EventResetMode.ManualReset);

        /// <summary>
        /// Backing delegate for LineReceived; add and remove are synchronized so listeners can
        /// subscribe from any thread.
        /// </summary>
        private SerialLineReceivedEventHandler lineReceived;

        public event SerialLineReceivedEventHandler LineReceived
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { lineReceived += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { lineReceived -= value; }
        }

        /// <summary>
        /// Makes control characters visible in the log, e.g. "AT\r\n" is logged as
        /// "AT&lt;CR&gt;&lt;LF&gt;".
        /// </summary>
        private string Escape(string raw)
        {
            return raw.Replace("\x1B", "<ESC>").Replace("\r", "<CR>").Replace("\n", "<LF>");
        }

        public SerialClass()
        {
            serial.DataReceived += new SerialDataReceivedEventHandler(DataReceived);
        }

        /// <summary>
        /// Starting from a closed state drops any partial line or queued lines, so none from a
        /// previous opening is delivered.
        /// </summary>
        public void Open()
        {
            Close();

            lines.Clear();
            buffer = "";
            Program.storeLogData("Opening port " + serial.PortName);
            serial.Open();
            // A new kill is made only after the port has opened, so a failed Open leaves no
            // dispatcher running, and a dispatcher of an earlier opening that is still busy in a
            // listener keeps its own kill, which stays set.
            kill = new EventWaitHandle(false, EventResetMode.ManualReset);
            thread = new Thread(DataDispatcher);
            thread.Start();
        }

        public void Close()
        {
            kill.Set();
            if (serial.IsOpen)
            {
                Program.storeLogData("Closing port " + serial.PortName);
                serial.Close();
            }
        }

        public string PortName
        {
            get { return serial.PortName; }
            set { serial.PortName = value; }
        }

        public int BaudRate
        {
            get { return serial.BaudRate; }
            set { serial.BaudRate = value; }
        }

        public int DataBits
        {
            get { return serial.DataBits; }
            set { serial.DataBits = value; }
        }

        public Parity Parity
        {
            get { return serial.Parity; }
            set { serial.Parity = value; }
        }

        public int WriteTimeout
        {
            // Goes through BaseStream, which the port provides only while it is open, so it can be
            // used only after Open.
            get { return serial.BaseStream.WriteTimeout; }
            set { serial.BaseStream.WriteTimeout = value; }
        }

        public Boolean IsOpen
        {
            get { return serial.IsOpen; }
        }

        public StopBits StopBits
        {
            get { return serial.StopBits; }
            set { serial.StopBits = value; }
        }

        public bool DiscardNull
        {
            get { return serial.DiscardNull; }
            set { serial.DiscardNull = value; }
        }

        public void Write(string line)
        {
            Program.storeLogData("TX> " + Escape(line));
            serial.Write(line);
        }

        public void Write(byte[] data, int offset, int count)
        {
            string str = "";
            for (int i = 0; i < count; i++)
            {
                // Each byte becomes one char with the same code, for the log only: the bytes are
                // sent as they are, since the port's text encoding turns those above 0x7F into '?'.
                str += (char)data[i + offset];
            }

            Program.storeLogData("TX> " + Escape(str));
            serial.Write(data, offset, count);
        }

        /// <summary>
        /// Drops unread input, the partial line and all queued lines together under the lock, so
        /// DataReceived cannot queue half of a line that was discarded.
        /// </summary>
        public void Flush()
        {
            lock (this)
            {
                serial.DiscardInBuffer();
                buffer = "";
                lines.Clear();
            }
        }

        /// <summary>
        /// Reads everything pending before it returns, since bytes can arrive while earlier ones
        /// are being handled.
        /// </summary>
        private void DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                lock (this)
                {
                    while (serial.BytesToRead > 0)
                    {
                        int n = serial.BytesToRead;
                        byte[] buf = new byte[n];
                        try
                        {
                            // Read may return fewer bytes than requested; n is updated so only
                            // those bytes are handled.
                            n = serial.Read(buf, 0, n);
                        }
                        catch (Exception ie)
                        {
                            Program.storeLogData("SerialClass.DataReceived: len=" + n + ", threw " + ie);
                            return;
                        }

                        for (int i = 0; i < n; i++)
                        {
                            byte b = buf[i];
                            // 0xFF and LF bytes are dropped, so "OK\r\n" yields the single line
                            // "OK", and the LF never starts the next line.
                            if (b == 0xff)
                            {
                                // Do nothing
                            }
                            else if (b == '\n')     // 0x0a
                            {
                                // Do nothing
                            }
                            else
                            {
                                char ch = (char)b;
                                // CR ends a line, including an empty one: "\r\r" queues two empty
                                // strings.
                                if (ch == '\r')
                                {
                                    string data = buffer;
                                    buffer = "";
                                    Program.storeLogData("RX> " + Escape(data));
                                    lines.Add(data);   // enqueue received data
                                    dispatch.Set();    // allows dispatching
                                }
                                else
                                    buffer += ch;
                            }
                        }
                    }
                }
            }
            catch (Exception ie)
            {
                Program.storeLogData("SerialClass.DataReceived: exception " + ie.Message);
            }
        }

        private void DataDispatcher()
        {
            // Kill comes first because WaitAny reports the lowest index of all signaled handles,
            // so a stop request wins even while lines are still queued.
            WaitHandle[] waitFor = new WaitHandle[] { kill, dispatch };
            while (true)
            {
                if (WaitHandle.WaitAny(waitFor) == 0) // kill instructed
                    break;

                string data = null;

                lock (this)
                {
                    if (lines.Count > 0)
                    {
                        data = (string)lines[0];
                        lines.RemoveAt(0);
                    }
                    else
                    {
                        // The reset happens under the same lock that DataReceived holds when it
                        // queues a line and sets dispatch, so a line added in between cannot be
                        // left waiting without a signal.
                        dispatch.Reset();
                    }
                }
                // Read once, so a listener that leaves on another thread cannot null it between
                // the check and the call.
                SerialLineReceivedEventHandler listeners = lineReceived;
                // The listeners run outside the lock, so a slow listener does not hold up
                // DataReceived; only one line is delivered on each pass of the loop.
                if (data != null)
                {
                    if (listeners != null)
                    {
                        listeners(this, data);
                    }
                }
            }
        }
    }
}
