// Stand-in for System.IO.Ports.SerialPort in builds off Windows (see README): Mono's own cannot
// open a pseudo-terminal and never raises DataReceived. This one opens PortName as a file, reads
// it on a background thread and raises DataReceived; it has only the members that the program
// calls, and leaves line settings to the device it opens.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace System.IO.Ports
{
    public class SerialPort
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100, POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern int poll(ref PollFd fds, uint nfds, int timeout);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buf, IntPtr count);

        private int m_fd = -1;
        private Thread m_reader;
        private volatile bool m_open;
        private readonly Queue<byte> m_received = new Queue<byte>();

        public string PortName { get; set; } = "COM1";
        public int BaudRate { get; set; } = 9600;
        public int DataBits { get; set; } = 8;
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; } = StopBits.One;
        public bool DiscardNull { get; set; }
        public bool IsOpen { get { return m_open; } }
        public Stream BaseStream { get { throw new NotSupportedException("No BaseStream off Windows"); } }

        public event SerialDataReceivedEventHandler DataReceived;

        public static string[] GetPortNames()
        {
            List<string> names = new List<string>();
            foreach (string pattern in new[] { "ttyS*", "ttyUSB*", "ttyACM*" })
                names.AddRange(Directory.GetFiles("/dev", pattern));
            return names.ToArray();
        }

        public void Open()
        {
            if (m_open)
                throw new InvalidOperationException("The port is already open.");
            m_fd = open(PortName, O_RDWR | O_NOCTTY);
            if (m_fd < 0)
                throw new IOException("The port '" + PortName + "' does not exist (errno " + Marshal.GetLastWin32Error() + ").");
            m_open = true;
            m_reader = new Thread(ReadLoop) { IsBackground = true };
            m_reader.Start();
        }

        public void Close()
        {
            if (!m_open)
                return;
            // The reader waits at most 50 ms in poll(), so it has ended before the descriptor is
            // closed and cannot take bytes meant for a later opening.
            m_open = false;
            m_reader.Join();
            close(m_fd);
            m_fd = -1;
        }

        public void Write(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            Write(bytes, 0, bytes.Length);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (!m_open)
                throw new InvalidOperationException("The port is closed.");
            byte[] bytes = new byte[count];
            Array.Copy(buffer, offset, bytes, 0, count);
            if ((long)write(m_fd, bytes, (IntPtr)count) != count)
                throw new IOException("Write to " + PortName + " failed.");
        }

        public int BytesToRead
        {
            get { lock (m_received) return m_received.Count; }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (m_received)
            {
                int n = 0;
                while (n < count && m_received.Count > 0)
                    buffer[offset + n++] = m_received.Dequeue();
                return n;
            }
        }

        public void DiscardInBuffer()
        {
            lock (m_received) m_received.Clear();
        }

        private void ReadLoop()
        {
            byte[] buffer = new byte[4096];
            PollFd pollFd = new PollFd { fd = m_fd, events = POLLIN };
            while (m_open)
            {
                if (poll(ref pollFd, 1, 50) <= 0)
                    continue;
                int n = (int)read(m_fd, buffer, (IntPtr)buffer.Length);
                if (n <= 0)
                {
                    // End of a plain file, or a device that has gone: nothing to hand on.
                    Thread.Sleep(50);
                    continue;
                }
                lock (m_received)
                {
                    for (int i = 0; i < n; i++)
                        m_received.Enqueue(buffer[i]);
                }
                SerialDataReceivedEventHandler handler = DataReceived;
                if (handler != null)
                    handler(this, null);
            }
        }
    }
}
