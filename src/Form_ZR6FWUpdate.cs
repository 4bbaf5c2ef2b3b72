/*
 * Updates ZR-6 firmware over a serial port. The constructor picks the highest-versioned Intel HEX
 * file in the working directory's Hex folder, decodes it into a 512 KB image, counts the flash
 * sectors it spans and opens the port. After Load sends the first message,
 * serialPort1_DataReceived answers each received line according to downloadState. Sectors go from
 * the highest down to 0. Each is sent in blocks of up to 4 KB, written to device RAM as encoded
 * lines with a checksum at least every 20 lines, then copied to flash and compared. Three timers
 * supply timeouts and retries.
 */
using System;
using System.Windows.Forms;
using SerialPort = System.IO.Ports.SerialPort;
using System.IO;
using System.Diagnostics;

namespace ZR6ArchiveUpdate
{
    public class Form_ZR6FWUpdate : Form
    {
        /// <summary>
        /// Line settings for the device; the constructor applies them together with one stop bit
        /// and no parity.
        /// </summary>
        private const Int32 DEFAULT_BAUD_RATE = 38400;
        private const Int32 DEFAULT_DATA_BITS_8 = 8;
        
        /// <summary>
        /// Image sizes in kilobytes; the constructor shifts a member left by 10 to get bytes, so
        /// MEM_SIZE_512K gives 524288.
        /// </summary>
        public enum EnImageMemorySize
        {
            MEM_SIZE_8K = 8,
            MEM_SIZE_16K = 16,
            MEM_SIZE_32K = 32,
            MEM_SIZE_64K = 64,
            MEM_SIZE_128K = 128,
            MEM_SIZE_256K = 256,
            MEM_SIZE_512K = 512,
            MEM_SIZE_1024K = 1024
        }
        /// <summary>
        /// Flash layout used by the sector math: sectors 0 to 7 are SMALL_SECTOR_SIZE (4096) bytes
        /// and every later sector is LARGE_SECTOR_SIZE (32768), so sector 8 starts at 32768 and
        /// sector 9 at 65536.
        /// </summary>
        private const Int32 NUMBER_OF_SMALL_SECTOR = 8;
        private const Int32 SMALL_SECTOR_SIZE = 4096;
        private const Int32 LARGE_SECTOR_SIZE = (32 * 1024);
        /// <summary>
        /// Largest byte count sent with one W command; blocks are also padded up to a multiple of
        /// 4.
        /// </summary>
        private const Int32 MAX_BLOCK_SIZE = 4096;
        private const Int32 TOP_OF_ISP_RAM = 0x40000200;	// ARM Mcontroller RAM address used by the ISP download.
        /// <summary>
        /// Bytes at the start of flash that CompareRAMWithFlash leaves out of the compare.
        /// </summary>
        private const Int32 VECTOR_TABLE_SIZE = 64;
        /// <summary>
        /// Data bytes per encoded line; a full line becomes 15 groups of four characters.
        /// </summary>
        private const Int32 LINE_SIZE = 45;
        
        // Record types that can be received.
        private const Int32 RECORD_DATA = 0x00;
        private const Int32 RECORD_END_OF_FILE = 0x01;
        /// <summary>
        /// End-of-file and segment records are matched by GetHexFileSize but change nothing, so
        /// parsing runs to the end of the buffer.
        /// </summary>
        private const Int32 RECORD_8086_SEGMENT_ADDRESS = 0x02;
        private const Int32 RECORD_EXTENDED_LINEAR_ADDRESS = 0x04;
        /// <summary>
        /// timer4 resends a carriage return up to this many times; the next tick fails the update.
        /// </summary>
        private const Int32 MAX_CARRIAGE_RETURN_RETRIES = 3;


        //---------------------------------------------
        // member variables
        private System.IO.FileStream    m_fs = null;
        /// <summary>
        /// Full paths of files matching "zr6 v*.hex" in the Hex folder; empty when the folder is
        /// missing.
        /// </summary>
        private string    []m_ZR6FilesInDirectory;

        /// <summary>
        /// Step of the conversation reached. Most replies ("OK", "0") mean different things per
        /// step, so serialPort1_DataReceived uses this to pick the next command. The order taken is
        /// SYNCH_2, CLOCK_RATE, READ_PART_ID, ECHO_OFF, ECHO_VERIFY, UNLOCK, PREPARE, ERASE, then a
        /// loop of WRITE_TO_RAM, CHECKSUM, COPY_RAM_TO_FLASH and COMPARE_RAM_TO_FLASH for each
        /// block.
        /// </summary>
        private enum eDownloadState
        {
            SYNCH_1_STATE = 0,
            SYNCH_2_STATE = 1,
            CLOCK_RATE_STATE = 2,
            READ_PART_ID_STATE = 3,
            ECHO_OFF_STATE = 4,
            ECHO_VERIFY_STATE = 5,
            UNLOCK_STATE = 6,
            PREPARE_STATE = 7,
            ERASE_STATE = 8,
            WRITE_TO_RAM_STATE = 9,
            DATA_STATE = 10,
            CHECKSUM_STATE = 11,
            COPY_RAM_TO_FLASH_STATE = 12,
            COMPARE_RAM_TO_FLASH_STATE = 13,
            DOWNLOAD_STATE = 14
        }
        /// <summary>
        /// Starts at SYNCH_2_STATE, so the first OK after the Synchronized exchange moves straight
        /// to the clock-rate step.
        /// </summary>
        private eDownloadState downloadState = eDownloadState.SYNCH_2_STATE;
        /// <summary>
        /// Set once in the constructor from the image size, then counted down as sectors finish;
        /// DownloadCode programs sector m_NumSectorsInHexFile - 1 next and ends the update at 0.
        /// </summary>
        private int     m_NumSectorsInHexFile = 0;
        /// <summary>
        /// Sector being programmed; the single-sector P command sent after its last checksum group
        /// uses it.
        /// </summary>
        private int     m_SectorNumber = 0;
        /// <summary>
        /// Counts timer3 ticks while a checksum waits for OK. The count runs across every checksum
        /// group of the download, and its fifth tick fails the update.
        /// </summary>
        private int     m_NumUnlockRetries = 0;
        /// <summary>
        /// timer1 ticks since the device last showed activity; several replies reset it to 0, and
        /// the third tick can fail the update.
        /// </summary>
        private int     m_NumUnlockSynchRetries = 0;

        /// <summary>
        /// Set once a Synchronized exchange or an OK has been seen. While it is set, a further
        /// Synchronized line is ignored and timer1's third tick does not fail. Each timer1 tick
        /// that does not fail clears it.
        /// </summary>
        private bool    m_no_resynch = false;
        private OpenFileDialog m_openFileDialog1 = new OpenFileDialog();
        /// <summary>
        /// timer4 ticks so far; kept for the life of the form.
        /// </summary>
        private int     m_CarriageReturnRetries = 0;
        /// <summary>
        /// Read by the caller through FWUpdateResult. The success path and the no-file and timeout
        /// failure paths set it. Paths that only show "Error From ZR-6" leave it empty.
        /// </summary>
        private string  m_ResultOfFWUpdate = "";

        
        // Properties.
        public string FWUpdateResult
        {
            get { return m_ResultOfFWUpdate; }
        }

        //---------------------------------------------
        // methods
        public Form_ZR6FWUpdate(System.Windows.Forms.ProgressBar Progress, string PortName, bool IsMaxOutProgressBar, bool ZR6InIspMode)
        {
            System.Diagnostics.Trace.WriteLine("Form_ZR6FWUpdate(,PortName=" + PortName + ", IsMaxOutProgressBar=" + IsMaxOutProgressBar, ", ZR6InIspMode=" + ZR6InIspMode + ")");

            InitializeComponent();

            // ISP mode makes Load open with Synchronized instead of a carriage return, and makes
            // the usc,1 reply be ignored.
            m_bZr6InIspMode = ZR6InIspMode;
            m_SerialPortName = PortName;

            // Allocate 512KB of image memory, so that no matter what device is being used,
            // all available code image could be handled.
            m_iSize = ((int)EnImageMemorySize.MEM_SIZE_512K << 10);
            // Sentinels: the first data record lowers the start and raises the end, after which
            // they bound the image as start inclusive and end exclusive.
            m_uiAddressStart = 0xFFFFFFFF;
            m_uiAddressEnd = 0x00000000;
            m_iRealSize = 0;

            // Order matters: the sector count is derived from m_iRealSize, which the file parse
            // sets.
            GetZR6HexFileToDownload();
            GetNumberOfSectorsInHexFile();
            // With a caller's progress bar, the form continues that overall progress and gives
            // progressBar1 five preparation steps until rfld,4,OK rescales it to sectors. Without
            // one it is a recovery run whose progressBar1 counts sectors from the start.
            if (Progress != null)
            {
                label1.Text = "Preparing ZR-6 for Firmware Update...";
                progressBar2.Maximum = Progress.Maximum;
                progressBar2.Step = Progress.Step;

                progressBar1.Step = 1;
                progressBar1.Maximum = 5;
                progressBar1.Value = 0;

                // Copies the caller's position in Step increments; for example Value 30 with Step
                // 10 takes three passes. The caller's Value must be reachable from 0 in whole
                // steps.
                while (progressBar2.Value != Progress.Value)
                    progressBar2.Value += progressBar2.Step;
            }
            else
            {
                label1.Text = "Recovering ZR-6...";
                progressBar1.Step = 1;
                progressBar1.Maximum = m_NumSectorsInHexFile;
                progressBar1.Minimum = 0;
                progressBar1.Value = 0;
                
                // A recovery run shows the overall bar at 1 of 2 from the start.
                progressBar2.Maximum = 2;
                progressBar2.Step = 1;
                progressBar2.Value = 1;
            }

            serialPort1.BaudRate = DEFAULT_BAUD_RATE;
            serialPort1.DataBits = DEFAULT_DATA_BITS_8;
            serialPort1.StopBits = System.IO.Ports.StopBits.One;
            serialPort1.Parity = System.IO.Ports.Parity.None;
            // Each complete line the port class receives goes to serialPort1_DataReceived, which
            // runs the whole download.
            serialPort1.LineReceived += new SerialClass.SerialLineReceivedEventHandler(serialPort1_DataReceived);

            Program.storeLogData("Set port properties baud=" + serialPort1.BaudRate + 
                ", data bits=" + serialPort1.DataBits + 
                ", stop bits=" + serialPort1.StopBits + 
                ", parity=" + serialPort1.Parity);
            serialPort1.PortName = m_SerialPortName;
            m_bIsMaxOutProgressBar = IsMaxOutProgressBar;

            // Open serial port.
            try
            {
                // A failed open is only reported; the form still shows and Load still attempts its
                // first write.
                serialPort1.Open();
            }
            catch (Exception ex)
            {
                Program.storeLogData("TX> threw " + ex);
                MessageBox.Show("Invalid Port " + serialPort1.PortName + "!");
            }
        }
        /// <summary>
        /// Finds the Hex file with the highest three-digit version after the last 'v' in its path,
        /// reads it whole and decodes it into the image. With no such file it records failure and
        /// closes the form.
        /// </summary>
        private void GetZR6HexFileToDownload()
        {
            int highestVersionNumberInDir = 0;
            int begin = 0;
            int verNum = 0;

            // get current directory name and all file name in this directory
            m_openFileDialog1.InitialDirectory = System.IO.Directory.GetCurrentDirectory();
            m_openFileDialog1.RestoreDirectory = true;
            // No Hex folder finds no file, as an empty one does.
            m_ZR6FilesInDirectory = new string[0];
            if (System.IO.Directory.Exists(m_openFileDialog1.InitialDirectory + "\\Hex"))
                m_ZR6FilesInDirectory = System.IO.Directory.GetFiles(m_openFileDialog1.InitialDirectory + "\\Hex", "zr6 v*.hex");

            // check file name by file name untile we find a match, which that match file 
            // file name must starts with "ZR6" and ends with ".HEX" and the version number
            foreach (string filename in m_ZR6FilesInDirectory)
            {
                begin = 0;

                // get version file version string
                int i = filename.Length - 1;
                int j = 0;
                // Walks back from the end of the path to the last 'v'; j counts the characters
                // passed, so begin = Length - j is the index just after the 'v'. For "...\Hex\zr6
                // v105.hex" the three characters taken are "105".
                while (i != 0)
                {
                    if (filename[i] == 'v')
                    {
                        begin = (filename.Length - j);
                        break;
                    }
                    i--;
                    j++;
                }
                string verstr = filename.Substring(begin, 3);

                // convert version file string to int; a file whose version is not a number, such
                // as "zr6 v2.hex", is skipped
                if (!int.TryParse(verstr, out verNum))
                    continue;

                // save the file name with the highest version number
                if (verNum > highestVersionNumberInDir)
                {
                    highestVersionNumberInDir = verNum;
                    m_openFileDialog1.FileName = filename;
                }
            }

            // FileName stays empty when no matching file was found.
            if (System.IO.File.Exists(m_openFileDialog1.FileName))
            {
                // FileShare.None keeps other openers out while the file is read in one call.
                m_fs = System.IO.File.Open(m_openFileDialog1.FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None);

                long len = m_fs.Length;
                byte[] buffer = new byte[len];
                m_fs.Read(buffer, 0, (int)len);
                m_fs.Close();

                // Fills m_MemImage and the address bounds that the sector count and the download
                // depend on.
                GetHexFileSize(buffer, len);
                buffer = null;
                GC.Collect();
            }
            else
            {
                m_ResultOfFWUpdate = "FIRMWARE UPDATE FAILED!";
                MessageBox.Show("No valid file to download found in current directory", "Invalid ZR-6 File",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                CloseThisForm();
            }
        }
        /// <summary>
        /// Converts m_iRealSize into a sector count using the small-then-large layout, as if the
        /// image began at sector 0. For example, 40000 bytes uses eight 4096-byte sectors (32768)
        /// and one 32768-byte sector, giving 9. A size of 0 or less only shows a message and leaves
        /// the count at 0.
        /// </summary>
        private void GetNumberOfSectorsInHexFile()
        {
            int n = m_iRealSize;

            if (n > 0)
            {
                while (n > 0)
                {
                    if (m_NumSectorsInHexFile < NUMBER_OF_SMALL_SECTOR)
                        n -= SMALL_SECTOR_SIZE;
                    else
                        n -= LARGE_SECTOR_SIZE;
                    m_NumSectorsInHexFile++;
                }
            }
            else
            {
                MessageBox.Show("Invalid Hex File Size");
            }
        }
        /// <summary>
        /// Parses Intel HEX text line by line. Only lines that start with ':' and pass IsChecksumOK
        /// are used; others are dropped silently. Type 04 records set the upper 16 address bits,
        /// and data records set the lower 16 and store their bytes at that address. Afterwards
        /// m_iRealSize is end minus start.
        /// </summary>
        private void GetHexFileSize(byte[] buffer, long len)
        {
            byte[] line = new byte[256];
            int lineSize = 0;
            long pos = 0;

            // Running 32-bit address: the high half comes from the last type 04 record, the low
            // half from each data record.
            UInt32 addr = 0;

            m_MemImage = new byte[m_iSize];
            
            if (m_MemImage != null)
            {
                while (ReadLine(buffer, len, ref pos, ref line, ref lineSize) == true)
                {
                    if (line[0] == ':')
                    {
                        if (IsChecksumOK(line, lineSize) == true)
                        {
                            byte DataCount = Convert2CharHexToInt(line[1], line[2]);
                            // Fields by character index: 1-2 byte count, 3-6 address, 7-8 record
                            // type, data from 9, checksum after the data.
                            switch (Convert2CharHexToInt(line[7], line[8]))
                            {
                                case RECORD_DATA:
                                    {
                                        byte ah = Convert2CharHexToInt(line[3], line[4]);
                                        byte al = Convert2CharHexToInt(line[5], line[6]);
                                        addr &= 0xFFFF0000;
                                        // Example: a data record with address 0100 keeps the upper
                                        // half and sets the low half to 0x0100, so its 16 bytes
                                        // land at 0x0100 to 0x010F and the end bound becomes at
                                        // least 0x0110.
                                        addr |= (UInt32)((ah << 8) | al);

                                        if (m_uiAddressStart > addr)
                                            m_uiAddressStart = addr;

                                        for (byte i = 0; i < DataCount; i++)
                                        {
                                            // Data byte i is the character pair at 9 + 2i; for
                                            // example the third byte (i = 2) is at 13 and 14.
                                            byte data = Convert2CharHexToInt(line[(i << 1) + 9], line[(i << 1) + 9 + 1]);

                                            m_MemImage[addr] = data;
                                            addr++;
                                        }
                                        if (m_uiAddressEnd < addr)
                                            m_uiAddressEnd = addr;

                                        break;
                                    }
                                case RECORD_END_OF_FILE:
                                    {
                                        break;
                                    }
                                case RECORD_8086_SEGMENT_ADDRESS:
                                    {
                                        break;
                                    }
                                case RECORD_EXTENDED_LINEAR_ADDRESS:
                                    {
                                        byte ah = Convert2CharHexToInt(line[3], line[4]);
                                        byte al = Convert2CharHexToInt(line[5], line[6]);
                                        addr &= 0xFFFF0000;
                                        addr |= (UInt32)((ah << 8) | al);
                                        // The record's address field fills the low half and its
                                        // two data bytes the high half, so data 0001 gives addr
                                        // 0x00010000.
                                        ah = Convert2CharHexToInt(line[9], line[10]);
                                        al = Convert2CharHexToInt(line[11], line[12]);
                                        addr &= 0x0000FFFF;
                                        addr |= (UInt32)(ah << 24 | al << 16);

                                        // The start bound also drops on this record, so a leading
                                        // type 04 record of 0000 makes the start 0 even when the
                                        // first data lies higher.
                                        if (m_uiAddressStart > addr)
                                            m_uiAddressStart = addr;

                                        break;
                                    }
                            }
                        }
                    }
                }
                // One past the last byte minus the lowest address. Gaps between records stay 0 in
                // the image and are still downloaded as part of the range.
                m_iRealSize = (int)(m_uiAddressEnd - m_uiAddressStart);
            }
            line = null;
            GC.Collect();
        }
        /// <summary>
        /// Copies the next non-empty line from buffer into line, dropping '\r', and returns true
        /// with size set to its length. pos is left on the line's '\n', so the next call starts
        /// there; that '\n' then gives an empty line, which is skipped like blank lines. Returns
        /// false at the end of the buffer, so a last line with no '\n' after it is never returned.
        /// </summary>
        private bool ReadLine(byte[] buffer, long len, ref long pos, ref byte[] line, ref int size)
        {
            bool bEndOfLine = false;
            int i;
            long tmp_pos = pos;

            i = 0;
            while ((tmp_pos < len) && (bEndOfLine == false))
            {
                if (buffer[tmp_pos] == (byte)('\r'))
                {
                    /* dump \r */
                }
                else
                {
                    if (buffer[tmp_pos] == (byte)('\n'))
                    {
                        size = i;
                        pos = tmp_pos;
                        if (size > 0)
                            bEndOfLine = true;
                    }
                    else
                    {
                        line[i++] = buffer[tmp_pos];
                    }
                }
                tmp_pos++;
            }
            return bEndOfLine;
        }
        /// <summary>
        /// Value of one ASCII hex digit in either case; any other byte gives 0.
        /// </summary>
        private byte ConvertByteHexToDec(byte hex)
        {
            byte dec = 0;
            if (('A' <= hex) && (hex <= 'F'))
            {
                dec = (byte)(hex - ('A' - 10));
            }
            else if (('a' <= hex) && (hex <= 'f'))
            {
                dec = (byte)(hex - ('a' - 10));
            }
            else if (('0' <= hex) && (hex <= '9'))
            {
                dec = (byte)(hex - '0');
            }
            return dec;
        }
        /// <summary>
        /// Joins two hex characters into one byte; for example '3','F' gives 0x3F.
        /// </summary>
        private byte Convert2CharHexToInt(byte high, byte low)
        {
            return (byte)(((ConvertByteHexToDec(high) & 0xF) << 4) | (ConvertByteHexToDec(low) & 0xF));
        }
        /// <summary>
        /// Sums every byte pair from index 1 through the checksum pair, modulo 256, and accepts the
        /// line when the total is 0. For ":00000001FF" (len 11) the loop adds 00, 00, 00, 01 at
        /// indices 1, 3, 5, 7 and stops at i = 9. Adding 0xFF there gives 0x100, which wraps to 0.
        /// </summary>
        private bool IsChecksumOK(byte[] buffer, int len)
        {
            bool bChecksumOk = false;
            int i;
            byte data;
            byte lowByteChecksum = 0;
            byte checksum = 0;

            for (i = 1; i < (len - 2); i += 2)
            {
                data = Convert2CharHexToInt(buffer[i], buffer[i + 1]);
                checksum += data;
            }
            lowByteChecksum = Convert2CharHexToInt(buffer[i], buffer[i + 1]);
            checksum += lowByteChecksum; 

            if (checksum == 0)
                bChecksumOk = true;

            return bChecksumOk;
        }
        /// <summary>
        /// Handles each line from the device; most cases send the next command, so this method
        /// drives the download step by step. Any exception closes the port and the form.
        /// </summary>
        private void serialPort1_DataReceived(object sender, string line)
        {
            // Any line containing Synchronized, with or without other text, is treated as exactly
            // Synchronized.
            if (line.Contains("Synchronized"))
                line = "Synchronized";

            System.Diagnostics.Trace.WriteLine("Form_ZR6FWUpdate::serialPort1_DataReceived: line=" + line);

            try
            {
                SetListBoxText("Rx: " + line);

                // Lines containing "====" or "ZONE" count as signs of life: the timeout stops and
                // its retry count restarts.
                if (line.Contains("====") || line.Contains("ZONE"))
                {
                    SetTimer1(false);
                    m_NumUnlockSynchRetries = 0;
                }
                switch (line)
                {
                    case "READ FRONT PANEL":
                        StepProgressBar1();
                        break;
                    // Outside ISP mode this reply starts the carriage-return exchange. One CR is
                    // sent now, and timer4 resends it every 3 s until r,FAIL,2 arrives.
                    case "usc,1":
                        if (!m_bZr6InIspMode)
                        {
                            SetTimer1(false);
                            m_NumUnlockSynchRetries = 0;
                            StepProgressBar1();
                            serialPort1.Write("\r");
                            SetListBoxText("Tx: <CR>");
                            SetTimer4(true);
                        }
                        break;
                    // Ends the CR retries and sends fld,3; its OK reply leads to fld,4.
                    case "r,FAIL,2":
                    case "r?,FAIL,2":
                        SetTimer1(false);
                        m_NumUnlockSynchRetries = 0;
                        if (!m_bZr6InIspMode)
                        {
                            StepProgressBar1ToMax();
                        }
                        SetTimer4(false);
                        serialPort1.Write("fld,3\r");
                        SetListBoxText("Tx: fld,3");
                        break;
                    case "rfld,3,OK":
                        SetTimer1(false);
                        m_NumUnlockSynchRetries = 0;
                        serialPort1.Write("fld,4\r");
                        SetListBoxText("Tx: fld,4");
                        break;
                    case "rfld,4,OK":
                        SetTimer1(false);
                        m_NumUnlockSynchRetries = 0;
                        // After fld,4 is accepted, the bar is rescaled to sectors and timer1
                        // restarted; its tick, 3 s later, sends "?".
                        ResetProgressBar1(m_NumSectorsInHexFile);
                        SetLabel1Text("Updating ZR-6 Multizone Receiver....");
                        SetTimer1(true);
                        break;
                    // Answered once; m_no_resynch stays set until a timer1 tick clears it, so
                    // repeats are ignored. The state is reset to SYNCH_2_STATE so that the
                    // following OK sends the clock value.
                    case "Synchronized":
                        if (!m_no_resynch)
                        {
                            SetTimer1(false);
                            m_no_resynch = true;

                            serialPort1.Write("Synchronized\r\n");
                            SetListBoxText("Tx: Synchronized");
                            downloadState = eDownloadState.SYNCH_2_STATE;
                        }
                        break;
                    case "OK":
                        {
                            // OK moves the handshake on from SYNCH_2 and CLOCK_RATE. In
                            // CHECKSUM_STATE it accepts a group of lines and stops timer3.
                            SetTimer1(false);
                            m_no_resynch = true;
                            if (downloadState == eDownloadState.SYNCH_2_STATE)
                            {
                                downloadState = eDownloadState.CLOCK_RATE_STATE;
                                serialPort1.Write("12000\r\n");
                                SetListBoxText("Tx: 12000");
                            }
                            else if (downloadState == eDownloadState.CLOCK_RATE_STATE)
                            {
                                downloadState = eDownloadState.READ_PART_ID_STATE;
                                serialPort1.Write("J\r\n");
                                SetListBoxText("Tx: J");
                            }
                            else if (downloadState == eDownloadState.CHECKSUM_STATE)
                            {
                                // The next group starts a fresh count of 20 lines.
                                m_NumLinesSent = 0;
                                SetTimer3(false);
                                m_Line = null;
                                GC.Collect();
                                // If bytes are left in the block, the next group is sent. If none
                                // are left, P is sent for this single sector; its "0" reply, still
                                // in CHECKSUM_STATE, starts the copy to flash.
                                if (m_iBlockSize > 0)
                                    WriteLines();
                                else
                                    PrepareFlashSectors(m_SectorNumber, m_SectorNumber);
                            }
                            break;
                        }
                    case "12000":
                    case "J":
                    case "A 0":
                        // Echoed commands are ignored.
                        break;
                    // Most commands answer "0" on success, and the state decides what was
                    // confirmed and which command follows.
                    case "0":
                        if (downloadState == eDownloadState.ECHO_OFF_STATE)
                        {
                            downloadState = eDownloadState.ECHO_VERIFY_STATE;
                            serialPort1.Write("A 0\r\n");
                            SetListBoxText("Tx: A 0");
                        }
                        else if (downloadState == eDownloadState.ECHO_VERIFY_STATE)
                        {
                            // The second A 0 reply moves on to the fixed U command.
                            downloadState = eDownloadState.UNLOCK_STATE;
                            serialPort1.Write("U 23130\r\n");
                            SetListBoxText("Tx: U 23130");
                        }
                        else if (downloadState == eDownloadState.UNLOCK_STATE)
                        {
                            // Sectors 0 to count - 1 are prepared, then erased, with one command
                            // each.
                            downloadState = eDownloadState.PREPARE_STATE;
                            PrepareFlashSectors(0, m_NumSectorsInHexFile - 1);
                        }
                        else if (downloadState == eDownloadState.PREPARE_STATE)
                        {
                            downloadState = eDownloadState.ERASE_STATE;
                            EraseFlashSectors(0, m_NumSectorsInHexFile - 1);
                        }
                        else if (downloadState == eDownloadState.ERASE_STATE)
                        {
                            // Erase done: programming starts with the highest sector.
                            downloadState = eDownloadState.WRITE_TO_RAM_STATE;
                            StepProgressBar1();
                            DownloadCode();
                        }
                        else if (downloadState == eDownloadState.WRITE_TO_RAM_STATE)
                        {
                            // The W command was accepted, so the data lines follow.
                            downloadState = eDownloadState.CHECKSUM_STATE;
                            WriteLines();
                        }
                        else if (downloadState == eDownloadState.CHECKSUM_STATE)
                        {
                            downloadState = eDownloadState.COPY_RAM_TO_FLASH_STATE;
                            // The copy count is always MAX_BLOCK_SIZE, whatever size the W command
                            // used.
                            CopyFromRAMToFlash(TOP_OF_ISP_RAM, (Int32)m_FlashAddress, MAX_BLOCK_SIZE);
                        }
                        else if (downloadState == eDownloadState.COPY_RAM_TO_FLASH_STATE)
                        {
                            downloadState = eDownloadState.COMPARE_RAM_TO_FLASH_STATE;
                            CompareRAMWithFlash(TOP_OF_ISP_RAM, (Int32)m_FlashAddress, MAX_BLOCK_SIZE);
                        }
                        else if (downloadState == eDownloadState.COMPARE_RAM_TO_FLASH_STATE)
                        {
                            // Compare passed. The flash position moves by the padded block size,
                            // the write pointer is realigned to it (WriteLines advances it only by
                            // bytes read), and the remainder is recomputed. Then the next W is
                            // sent or the sector ends. Example: 32768 + 4096 = 36864, leaving
                            // 40000 - 36864 = 3136.
                            m_FlashAddress += (UInt32)m_BlockSizeToBeDownloaded;
                            m_SectorCnt += m_BlockSizeToBeDownloaded;
                            m_DestFlashAddress = m_FlashAddress;
                            m_iBlockSize = (int)(m_uiAddressEnd - m_FlashAddress);
                            downloadState = eDownloadState.WRITE_TO_RAM_STATE;
                            DownloadBlockOfSector();
                        }
                        break;
                    case "385940773":
                        // This exact reply to J moves on to ECHO_OFF_STATE; any other reply
                        // matches no case and the download waits.
                        downloadState = eDownloadState.ECHO_OFF_STATE;
                        serialPort1.Write("A 0\r\n");
                        SetListBoxText("Tx: A 0");
                        break;
                    // The device rejected the last checksum and dropped the lines before it, so
                    // they are sent again from the first line after the last accepted checksum.
                    case "RESEND":
                        SetTimer3(false);
                        SetListBoxText("reTx lines of ChkSum: " + m_ResendChecksumStr);
                        // Example: a group started at 0x8000 and 900 bytes were sent, so 900 goes
                        // back on the count and the pointer returns to 0x8000. WriteLines then
                        // sets the group start again.
                        m_iBlockSize += (int)(m_DestFlashAddress - m_GroupStartAddress);
                        m_DestFlashAddress = m_GroupStartAddress;
                        m_NumLinesSent = 0;
                        WriteLines();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception in a handler, including a failed write, ends the session: the port
                // is closed and then the form.
                Program.storeLogData("Form_ZR6FWUpdate.serialPort1_DataReceived: threw " + ex);
                Program.logEvent("Form_ZR6FWUpdate.serialPort1_DataReceived Exception: " + ex.Message, EventLogEntryType.Error);

                MessageBox.Show("Error From ZR-6");

                try 
                { 
                    serialPort1.Close(); 
                }
                catch (Exception ex2)
                { 
                    Program.storeLogData("Close() threw " + ex2); 
                }
                CloseThisForm();
            }
        }
        /// <summary>
        /// Sends P with the sector range; the "0" reply is handled by whatever state is current in
        /// serialPort1_DataReceived.
        /// </summary>
        private void PrepareFlashSectors(int iLowSector, int iHighSector)
        {
            string strCommand = "P " + Convert.ToString(iLowSector) + " " + Convert.ToString(iHighSector);
            try
            {
                serialPort1.Write(strCommand + "\r\n");
                SetListBoxText("Tx: " + strCommand);
            }

            catch (Exception ex)
            {
                Program.storeLogData("TX> threw " + ex);
                MessageBox.Show("Error From ZR-6");
                CloseThisForm();
            }
        }
        /// <summary>
        /// Sends E with the sector range; this is sent only from PREPARE_STATE, so its reply moves
        /// on to writing.
        /// </summary>
        private void EraseFlashSectors(int iLowSector, int iHighSector)
        {
            string strCommand = "E " + Convert.ToString(iLowSector) + " " + Convert.ToString(iHighSector);
            try
            {
                serialPort1.Write(strCommand + "\r\n");
                SetListBoxText("Tx: " + strCommand);
            }
            catch (Exception ex)
            {
                Program.storeLogData("TX> threw " + ex);
                MessageBox.Show("Error From ZR-6");
                CloseThisForm();
            }
        }
        /// <summary>
        /// Programs the next sector down. With none left and the state at WRITE_TO_RAM_STATE, it
        /// sends "G 0 T", closes the port, fills the overall bar if asked, and reports success.
        /// </summary>
        private void DownloadCode()
        {
            if (m_NumSectorsInHexFile > 0)
            {
                m_SectorNumber = m_NumSectorsInHexFile - 1;
                SetListBoxText("Programming Sector " + m_SectorNumber.ToString());
                DownloadSectorToRAM(m_SectorNumber);
            }
            else if ((m_NumSectorsInHexFile == 0) && (downloadState == eDownloadState.WRITE_TO_RAM_STATE))
            {
                try
                {
                    serialPort1.Write("G 0 T\r\n");
                }
                catch (Exception ex)
                {
                    Program.storeLogData("TX> threw " + ex);
                    MessageBox.Show("Error From ZR-6");
                    CloseThisForm();
                }
                try
                {
                    serialPort1.Close();
                }
                catch (Exception ex)
                {
                    Program.storeLogData("Close() threw " + ex);
                    MessageBox.Show("Error From ZR-6");
                    CloseThisForm();
                }

                if (m_bIsMaxOutProgressBar == true)
                {
                    StepProgressBar2ToMax();
                    // Keeps the full bar on screen for half a second before the form closes.
                    System.Threading.Thread.Sleep(500);
                }
                m_ResultOfFWUpdate = "FIRMWARE UPDATE COMPLETE!";
                CloseThisForm();
            }
        }
        /// <summary>
        /// Sets the sector's size, its start address and the bytes from that start to the image
        /// end, then sends its first block. The start sums the sizes of the sectors below; for
        /// example sector 9 starts at 8 * 4096 + 32768 = 65536.
        /// </summary>
        private void DownloadSectorToRAM(int SectorNumber)
        {
            int i;

            m_SectorCnt = 0;
            if (SectorNumber < NUMBER_OF_SMALL_SECTOR)
                m_SectorSize = SMALL_SECTOR_SIZE;
            else
                m_SectorSize = LARGE_SECTOR_SIZE;

            m_DestFlashAddress = 0;
            for (i = 0; i < SectorNumber; i++)
            {
                if (i < NUMBER_OF_SMALL_SECTOR)
                    m_DestFlashAddress += SMALL_SECTOR_SIZE;
                else
                    m_DestFlashAddress += LARGE_SECTOR_SIZE;
            }
            m_FlashAddress = m_DestFlashAddress;

            // DownloadBlockOfSector checks this for 0: an image ending exactly at this sector's
            // start sends nothing for it.
            m_iBlockSize = (int)(m_uiAddressEnd - m_DestFlashAddress);

            DownloadBlockOfSector();
        }
        /// <summary>
        /// Sends the next W while the sector has room and bytes remain; otherwise counts the sector
        /// done and moves down. Block size is the bytes left, capped at 4096 and padded to a
        /// multiple of 4. Image end 40000 in sector 8 (start 32768) gives 4096, then 3136, then 0,
        /// which ends the sector. A remainder of 10 would be sent as 12.
        /// </summary>
        private void DownloadBlockOfSector()
        {
            if ((m_SectorCnt < m_SectorSize) && (m_iBlockSize != 0))
            {
                m_iBlockSize = (int)(m_uiAddressEnd - m_DestFlashAddress);
                if (m_iBlockSize > MAX_BLOCK_SIZE)
                    m_iBlockSize = MAX_BLOCK_SIZE;
                if (m_iBlockSize % 4 != 0)
                    m_iBlockSize += (4 - m_iBlockSize % 4);

                m_BlockSizeToBeDownloaded = m_iBlockSize;
                SendWriteToRAMIspCommand();
            }
            else
            {
                m_NumSectorsInHexFile--;
                StepProgressBar1();
                DownloadCode();
            }
        }
        private void SendWriteToRAMIspCommand()
        {
            // Both numbers are sent in decimal; TOP_OF_ISP_RAM becomes 1073742336.
            string strCommand = "W " + Convert.ToString(TOP_OF_ISP_RAM) + " " + Convert.ToString(m_iBlockSize);
            try
            {
                serialPort1.Write(strCommand + "\r\n");
                SetListBoxText("Tx: " + strCommand);
            }
            catch (Exception ex)
            {
                Program.storeLogData("TX> threw " + ex);
                MessageBox.Show("Error From ZR-6");
                CloseThisForm();
            }
        }
        /// <summary>
        /// Sends lines of the current block from m_DestFlashAddress until 20 lines have gone since
        /// the last accepted group or the block is used up. It then sends the sum of the group's
        /// raw bytes as its checksum and starts timer3. Each line holds up to 45 bytes, encoded
        /// three at a time into four characters.
        /// </summary>
        private void WriteLines()
        {
            int j = 0;

            // 180 bytes fit a full line: the length character, 60 data characters and CR LF make
            // 63.
            m_Line = new byte[LINE_SIZE * 4];
            m_checkSum = 0;
            // Remembered so that a RESEND can rewind to this group's first byte.
            m_GroupStartAddress = m_DestFlashAddress;
            while (m_iBlockSize > 0)
            {
                int i = 1;
                int Counter = 0;
                while ((Counter < LINE_SIZE) && (m_iBlockSize > 0))
                {
                    UInt32 dataValue = 0;
                    // Bytes past the block end are taken as 0 and are not counted in the line's
                    // length.
                    for (j = 0; j < 3; j++)
                    {
                        byte data;
                        if ((m_iBlockSize > 0) && (m_uiAddressEnd - m_DestFlashAddress) != 0)
                        {
                            data = m_MemImage[m_DestFlashAddress];
                            m_DestFlashAddress++;
                            Counter++;
                            m_iBlockSize--;
                        }
                        else
                        {
                            data = 0;
                        }
                        dataValue = (dataValue << 8) + data;
                        m_checkSum += data;
                    }
                    // Splits the 24 bits into four 6-bit values, high first, and adds 0x20, with 0
                    // written as 0x60. Example: bytes 01 02 03 give 0x010203, values 0, 16, 8, 3
                    // and characters "`0(#".
                    for (j = 3; j >= 0; j--)
                    {
                        byte data = (byte)((byte)(dataValue >> (j * 6)) & 0x3F);
                        if (data != 0)
                            data += 0x20;
                        else
                            data = 0x60;

                        m_Line[i++] = data;
                    }
                }
                // The first character is the byte count plus 0x20, so 45 bytes give 'M' (0x4D).
                if (Counter != 0)
                    m_Line[0] = (byte)(Counter + 0x20);
                else
                    m_Line[0] = 0x60;

                m_Line[i++] = 0x0D;
                m_Line[i++] = 0x0A;

                try
                {
                    // A failed line write is only logged, and the group carries on.
                    serialPort1.Write(m_Line, 0, i);
                }
                catch (Exception ex)
                {
                    Program.storeLogData("TX> threw " + ex);
                }

                // Waits 32 ms between lines.
                System.Threading.Thread.Sleep(32);
                m_NumLinesSent++;
                // At most 20 lines per checksum, which is 900 bytes when every line is full.
                if ((m_NumLinesSent == 20) || (m_iBlockSize == 0))
                {
                    SendCheckSum();
                    SetTimer3(true);

                    return;
                }
            }
        }
        /// <summary>
        /// Sends the group sum in decimal and keeps the string for the RESEND log; timer3 calls
        /// this again on each tick. For example, bytes 01 02 03 alone give "6".
        /// </summary>
        private void SendCheckSum()
        {
            m_ResendChecksumStr = Convert.ToString(m_checkSum);
            try
            {
                serialPort1.Write(m_ResendChecksumStr + "\r\n");
                SetListBoxText("Tx ChkSum: " + m_ResendChecksumStr);
            }
            catch (Exception ex)
            {
                Program.storeLogData("TX> threw " + ex);
                MessageBox.Show("Error From ZR-6");
                CloseThisForm();
            }
        }
        private void CopyFromRAMToFlash(Int32 RamAddress, Int32 FlashAddress, Int32 Count)
        {
            string copyString = "";
            // The order is flash address, then RAM address, then count.
            copyString = "C " + Convert.ToString(FlashAddress) + " " + Convert.ToString(RamAddress) + " " + Convert.ToString(Count);

            try
            {
                serialPort1.Write(copyString + "\r\n");
                SetListBoxText("Tx: " + copyString);
            }
            catch (Exception ex)
            {
                Program.storeLogData("TX> threw " + ex);
                MessageBox.Show("Error From ZR-6");
                CloseThisForm();
            }
        }
        /// <summary>
        /// Sends M. When the block starts inside the first 64 bytes, the start moves to 64 and the
        /// count shrinks by the same amount. Flash 0 compares flash 64 with RAM 1073742400 for 4032
        /// bytes.
        /// </summary>
        private void CompareRAMWithFlash(Int32 RamAddress, Int32 FlashAddress, Int32 Count)
        {
            UInt32 i;
            string verifyString = "";
            UInt32 ram_address, flash_address, count;
            ram_address = (UInt32)RamAddress;
            flash_address = (UInt32)FlashAddress;
            count = (UInt32)Count;

            if (FlashAddress < VECTOR_TABLE_SIZE)
            {
                i = VECTOR_TABLE_SIZE - (UInt32)FlashAddress;
                flash_address = VECTOR_TABLE_SIZE;
                ram_address += i;
                count -= i;
            }

            verifyString = "M " + Convert.ToString(flash_address) + " " + Convert.ToString(ram_address) + " " + Convert.ToString(count);

            try
            {
                serialPort1.Write(verifyString + "\r\n");
                SetListBoxText("Tx: " + verifyString);
            }
            catch (Exception ex)
            {
                Program.storeLogData("TX> threw " + ex);
                MessageBox.Show("Error From ZR-6");
                CloseThisForm();
            }
        }
        
        // ---------------------------------------------
        // Accessor methods that run on the GUI thread (...via Invoke).
        private delegate void SetListBoxTextCallback(string text);
        /// <summary>
        /// Each UI helper here follows one pattern. Called off the GUI thread, it calls itself
        /// again through Invoke, which waits until the GUI thread has run it, so effects happen in
        /// call order.
        /// </summary>
        private void SetListBoxText(string text)
        {
            if (listBox1.InvokeRequired == true)
            {
                SetListBoxTextCallback d = new SetListBoxTextCallback(SetListBoxText);
                object[] param = { text };
                this.Invoke(d, param);
            }
            else
            {
                // Selecting the last entry keeps the newest line in view; the text also goes to
                // the console.
                listBox1.Items.Add(text);
                listBox1.SelectedIndex = listBox1.Items.Count - 1;
                Console.WriteLine(text);
            }
        }
        private delegate void CloseThisFormCallback();
        private void CloseThisForm()
        {
            if (this.InvokeRequired == true)
            {
                CloseThisFormCallback d = new CloseThisFormCallback(CloseThisForm);
                this.Invoke(d);
            }
            else
            {
                Close();
            }
        }
        private delegate void SetTimer1Callback(bool mode);
        private void SetTimer1(bool mode)
        {
            if (this.InvokeRequired == true)
            {
                SetTimer1Callback d = new SetTimer1Callback(SetTimer1);
                object[] param = { mode };
                this.Invoke(d, param);
            }
            else
            {
                timer1.Enabled = mode;
            }
        }
        private delegate void SetTimer3Callback(bool mode);
        private void SetTimer3(bool mode)
        {
            if (this.InvokeRequired == true)
            {
                SetTimer3Callback d = new SetTimer3Callback(SetTimer3);
                object[] param = { mode };
                this.Invoke(d, param);
            }
            else
            {
                timer3.Enabled = mode;
            }
        }
        private delegate void SetTimer4Callback(bool mode);
        private void SetTimer4(bool mode)
        {
            if (this.InvokeRequired == true)
            {
                SetTimer4Callback d = new SetTimer4Callback(SetTimer4);
                object[] param = { mode };
                this.Invoke(d, param);
            }
            else
            {
                timer4.Enabled = mode;
            }
        }
        private delegate void SetProgressBar1Callback();
        private void StepProgressBar1()
        {
            if (progressBar1.InvokeRequired == true)
            {
                SetProgressBar1Callback d = new SetProgressBar1Callback(StepProgressBar1);
                this.Invoke(d);
            }
            else
            {
                // With Step 1 this stops at Maximum, so extra replies cannot push Value past it.
                if (progressBar1.Value != progressBar1.Maximum)
                    progressBar1.Value += progressBar1.Step;
            }
        }
        private delegate void ResetProgressBar1Callback(int maxValue);
        private void ResetProgressBar1(int maxValue)
        {
            if (progressBar1.InvokeRequired == true)
            {
                ResetProgressBar1Callback d = new ResetProgressBar1Callback(ResetProgressBar1);
                object[] param = { maxValue };
                this.Invoke(d, param);
            }
            else
            {
                // Value is cleared first so the bar restarts empty on the new range.
                progressBar1.Value = 0;
                progressBar1.Minimum = 0;
                progressBar1.Maximum = maxValue;
            }
        }
        private delegate void StepProgressBar1ToMaxCallback();
        private void StepProgressBar1ToMax()
        {
            if (progressBar1.InvokeRequired == true)
            {
                StepProgressBar1ToMaxCallback d = new StepProgressBar1ToMaxCallback(StepProgressBar1ToMax);
                this.Invoke(d);
            }
            else
            {
                progressBar1.Value = progressBar1.Maximum;
            }
        }
        private delegate void StepProgressBar2ToMaxCallback();
        private void StepProgressBar2ToMax()
        {
            if (progressBar2.InvokeRequired == true)
            {
                StepProgressBar2ToMaxCallback d = new StepProgressBar2ToMaxCallback(StepProgressBar2ToMax);
                this.Invoke(d);
            }
            else
            {
                progressBar2.Value = progressBar2.Maximum;
            }
        }
        private delegate void SetLabel1TextCallback(string str);
        private void SetLabel1Text(string str)
        {
            if (this.InvokeRequired == true)
            {
                SetLabel1TextCallback d = new SetLabel1TextCallback(SetLabel1Text);
                object[] param = { str };
                this.Invoke(d, param);
            }
            else
            {
                label1.Text = str;
            }
        }

        // ---------------------------------------------
        // Timers
        private void timer1_Tick(object sender, EventArgs e)
        {
            // WinForms timers tick on the GUI thread, which is why listBox1 is used directly
            // below. The failure test is for exactly the third tick and applies only when
            // m_no_resynch is clear. Otherwise m_no_resynch is cleared, ? is sent and the 3-second
            // wait restarts.
            SetTimer1(false);
            System.Diagnostics.Trace.WriteLine("timer1_Tick: start timeout, trying ?<CR>");

            m_NumUnlockSynchRetries++;
            if (m_NumUnlockSynchRetries == 3 && m_no_resynch == false)
            {
                try
                {
                    serialPort1.Close();
                }
                catch (Exception ex)
                {
                    Program.storeLogData("Close() threw " + ex);
                }
                m_ResultOfFWUpdate = "FIRMWARE UPDATE FAILED!";
                MessageBox.Show("Firmware Update Failed", "No Synchronization with ZR-6", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                CloseThisForm();
            }
            else
            {
                m_no_resynch = false;
                try
                {
                    serialPort1.Write("?\r");
                    listBox1.Items.Add("Tx: ?");
                    listBox1.SelectedIndex = listBox1.Items.Count - 1;
                    SetTimer1(true);
                }
                catch (Exception ex)
                {
                    Program.storeLogData("TX> threw " + ex);
                    MessageBox.Show("Error From ZR-6");
                    CloseThisForm();
                }
            }
        }
        private void timer3_Tick(object sender, EventArgs e)
        {
            // Each 1-second tick without an OK resends the checksum; the fifth counted tick ends
            // the download as failed.
            m_NumUnlockRetries++;
            if (m_NumUnlockRetries == 5)
            {
                timer3.Enabled = false;
                try
                {
                    serialPort1.Close();
                }
                catch (Exception ex)
                {
                    Program.storeLogData("Close() threw " + ex);
                }
                m_ResultOfFWUpdate = "FIRMWARE UPDATE FAILED!";
                MessageBox.Show("Firmware Update Failed", "ZR-6 Download Failure", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                CloseThisForm();
            }
            else
            {
                SendCheckSum();
            }
        }
        /// <summary>
        /// Opens the conversation. In ISP mode it sends Synchronized directly, with m_no_resynch
        /// set so that an incoming Synchronized line is not answered again; otherwise it sends a
        /// carriage return. Either way timer1 then retries every 3 seconds.
        /// </summary>
        private void Form_ZR6FWUpdate_Load(object sender, EventArgs e)
        {
            if (m_bZr6InIspMode)
            {
                try
                {
                    m_no_resynch = true;
                    serialPort1.Write("Synchronized\r\n");
                    listBox1.Items.Add("Tx: Synchronized<CR><LF>");
                    SetTimer1(true);
                }
                catch (Exception ex)
                {
                    Program.storeLogData("TX> threw " + ex);
                    MessageBox.Show("No Sync with ZR-6");
                    CloseThisForm();
                }
            }
            else
            {
                try
                {
                    serialPort1.Write("\r");
                    SetTimer1(true);
                }
                catch (Exception ex)
                {
                    Program.storeLogData("TX> threw " + ex);
                    MessageBox.Show("No Response from ZR-6");
                    CloseThisForm();
                }
            }
        }

        /// <summary>
        /// Lines sent since the last accepted or resent group; reaching 20 triggers the checksum.
        /// </summary>
        private int m_NumLinesSent = 0;
        /// <summary>
        /// Sum of the raw bytes of the current group; each WriteLines call resets it.
        /// </summary>
        private UInt64 m_checkSum = 0;
        /// <summary>
        /// Where the lines after the last accepted checksum start, to send them again on RESEND.
        /// </summary>
        private UInt32 m_GroupStartAddress = 0;
        /// <summary>
        /// Last checksum text sent, logged on RESEND.
        /// </summary>
        private string m_ResendChecksumStr = "";
        private void timer4_Tick(object sender, EventArgs e)
        {
            // Runs every 3 seconds until r,FAIL,2 stops it. Ticks 1 to 3 resend a carriage return
            // and step the preparation bar; the fourth fails the update.
            m_CarriageReturnRetries++;
            if (m_CarriageReturnRetries <= MAX_CARRIAGE_RETURN_RETRIES)
            {
                try
                {
                    serialPort1.Write("\r");
                    listBox1.Items.Add("Tx: <CR>(Timeout)");
                    if (progressBar1.Value < progressBar1.Maximum)
                        progressBar1.Value += progressBar1.Step;
                }
                catch (Exception ex)
                {
                    Program.storeLogData("TX> threw " + ex);
                    MessageBox.Show("Error From ZR-6");
                    CloseThisForm();
                }
            }
            else
            {
                timer4.Enabled = false;
                try
                {
                    serialPort1.Close();
                }
                catch (Exception ex)
                {
                    Program.storeLogData("Close() threw " + ex);
                }
                m_ResultOfFWUpdate = "FIRMWARE UPDATE FAILED!";
                MessageBox.Show("Firmware Update Failed", "No Response from ZR-6", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                CloseThisForm();
            }
        }

        /// <summary>
        /// True while the window is enlarged.
        /// </summary>
        private Boolean m_bHide = false;
        /// <summary>
        /// Double-clicking the small panel under progressBar1 toggles between a 300-pixel-high
        /// window, which shows the log list placed at y 136, and the compact 130-pixel one.
        /// </summary>
        private void panel1_DoubleClick(object sender, EventArgs e)
        {
            if (m_bHide == false)
            {
                this.Size = new System.Drawing.Size(490, 300);
                m_bHide = true;
            }
            else
            {
                this.Size = new System.Drawing.Size(490, 130);
                m_bHide = false;
            }
        }

        // Public properties.
        //
        public string      SerialPortToRecoverZR6 { get { return m_SerialPortName; } }
        /// <summary>
        /// Lets the caller preset the overall bar or read it back after this form closes.
        /// </summary>
        public int ProgressBar2Value
        {
            get { return progressBar2.Value; }
            set { progressBar2.Value = value; }
        }
        public int ProgressBar2Step
        {
            get { return progressBar2.Step; }
            set { progressBar2.Step = value; }
        }
        public int ProgressBar2Max
        {
            get { return progressBar2.Maximum; }
            set { progressBar2.Maximum = value; }
        }

        //---------------------------------------------
        // member variables
        private byte[] m_MemImage;
        /// <summary>
        /// Capacity of m_MemImage in bytes.
        /// </summary>
        private int m_iSize;
        /// <summary>
        /// Image size from the lowest address to one past the highest.
        /// </summary>
        private int m_iRealSize;
        private UInt32 m_uiAddressStart;
        private UInt32 m_uiAddressEnd;
        /// <summary>
        /// Size of the sector being programmed: 4096 or 32768.
        /// </summary>
        private int m_SectorSize = 0;
        /// <summary>
        /// Bytes of the current sector already copied and compared; reaching m_SectorSize ends the
        /// sector.
        /// </summary>
        private int m_SectorCnt = 0;
        /// <summary>
        /// Next image byte to encode; WriteLines advances it and RESEND rewinds it.
        /// </summary>
        private UInt32 m_DestFlashAddress = 0;
        /// <summary>
        /// Bytes left to send in the current block; after a compare it is reset to the bytes left
        /// up to the image end.
        /// </summary>
        private int m_iBlockSize = 0;
        /// <summary>
        /// Padded size of the W in progress, added to the flash position after a good compare.
        /// </summary>
        private int m_BlockSizeToBeDownloaded = 0;
        /// <summary>
        /// Flash address of the block in progress, used by C and M.
        /// </summary>
        private UInt32 m_FlashAddress = 0;
        private Byte[] m_Line = new Byte[LINE_SIZE * 4];
        private string m_SerialPortName = "";

        private Boolean m_bIsMaxOutProgressBar = false;
        private Boolean m_bZr6InIspMode = false;
        /// <summary>
        /// Line-based port wrapper whose LineReceived event delivers each incoming line.
        /// </summary>
        private SerialClass serialPort1 = new SerialClass();

        /// <summary>
        /// A form that found no firmware file closes, and so is disposed, in its constructor before
        /// it opens the port: the port is closed when its owner disposes it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                serialPort1.Close();
            base.Dispose(disposing);
        }

        //---------------------------------------------
        // form layout
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TextBox textBox_User_Info;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Timer timer3;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Timer timer4;
        private System.Windows.Forms.ListBox listBox1;
        private System.Windows.Forms.ProgressBar progressBar2;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Panel panel1;

        /// <summary>
        /// timer1 and timer4 tick every 3000 ms and timer3 every 1000 ms. The 98-pixel client area
        /// ends above the log list until panel1 is double-clicked.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.textBox_User_Info = new System.Windows.Forms.TextBox();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.timer3 = new System.Windows.Forms.Timer(this.components);
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.label1 = new System.Windows.Forms.Label();
            this.timer4 = new System.Windows.Forms.Timer(this.components);
            this.listBox1 = new System.Windows.Forms.ListBox();
            this.progressBar2 = new System.Windows.Forms.ProgressBar();
            this.label2 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // textBox_User_Info
            // 
            this.textBox_User_Info.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox_User_Info.Enabled = false;
            this.textBox_User_Info.Location = new System.Drawing.Point(12, 218);
            this.textBox_User_Info.Name = "textBox_User_Info";
            this.textBox_User_Info.ReadOnly = true;
            this.textBox_User_Info.Size = new System.Drawing.Size(100, 13);
            this.textBox_User_Info.TabIndex = 13;
            // 
            // timer1
            // 
            this.timer1.Interval = 3000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // timer3
            // 
            this.timer3.Interval = 1000;
            this.timer3.Tick += new System.EventHandler(this.timer3_Tick);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(25, 28);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(436, 12);
            this.progressBar1.TabIndex = 15;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(22, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(235, 16);
            this.label1.TabIndex = 16;
            this.label1.Text = "Preparing ZR-6 for Firmware Update....";
            // 
            // timer4
            // 
            this.timer4.Interval = 3000;
            this.timer4.Tick += new System.EventHandler(this.timer4_Tick);
            // 
            // listBox1
            // 
            this.listBox1.FormattingEnabled = true;
            this.listBox1.Location = new System.Drawing.Point(58, 136);
            this.listBox1.Name = "listBox1";
            this.listBox1.Size = new System.Drawing.Size(344, 121);
            this.listBox1.TabIndex = 17;
            // 
            // progressBar2
            // 
            this.progressBar2.Location = new System.Drawing.Point(25, 73);
            this.progressBar2.Name = "progressBar2";
            this.progressBar2.Size = new System.Drawing.Size(436, 12);
            this.progressBar2.TabIndex = 18;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(22, 54);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(75, 16);
            this.label2.TabIndex = 19;
            this.label2.Text = "Progress....";
            // 
            // panel1
            // 
            this.panel1.Location = new System.Drawing.Point(25, 41);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(15, 10);
            this.panel1.TabIndex = 20;
            this.panel1.DoubleClick += new System.EventHandler(this.panel1_DoubleClick);
            // 
            // Form_ZR6FWUpdate
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(484, 98);
            this.ControlBox = false;
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.progressBar2);
            this.Controls.Add(this.listBox1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.textBox_User_Info);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form_ZR6FWUpdate";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Progress";
            this.Load += new System.EventHandler(this.Form_ZR6FWUpdate_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
