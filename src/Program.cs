using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Configuration;

namespace ZR6ArchiveUpdate
{
    /// <summary>
    /// Holds process-wide state shared by the forms: the firmware table, device flags, logging
    /// switches and the help process.
    /// </summary>
    static class Program
    {
        public static double m_current_firmware_version = 0.00;
        /// <summary>
        /// Four rows of [model name, newest version found]; the loops walk Length / 2 rows, so a
        /// new model needs both a row here and a name in Main.
        /// </summary>
        public static string[,] firmwareVersions = new string[4, 2];
        public static int m_keypad_index = 0;
        public static bool isHighSpeedInConfig=false;
        public static bool isHighSpeed = false;
        public static bool m_already_displayed_lesson = false;

        public static bool m_eventLog = false;
        private static string m_sSource = null;
        private static string m_sLog = null;
        public static bool m_fileLog = false;
        private static Logger m_logger = null;
        /// <summary>
        /// Main sets this to 9 or 8 from the newest zr6 version found, so the initial value only
        /// holds before Main runs.
        /// </summary>
        public static int MAX_LIBRARIES = 9;
        private static bool m_helpWasShown = false;
        private static Process m_helpProcess = null;
        private static System.Threading.TimerCallback m_timer_callback = null;

        public static string GetVersionString()
        {
            return "Version " + System.Reflection.Assembly.GetEntryAssembly()
                                                          .GetName()
                                                          .Version
                                                          .ToString ();
        }

        /// <summary>
        /// Runs on a thread-pool thread every 100 ms; once the help viewer has exited it clears the
        /// flag so F1 can open help again.
        /// </summary>
        private static void ProcessTimerEvent(object obj)
        {
            if (m_helpWasShown && (m_helpProcess != null))
            {
                if (m_helpProcess.HasExited == true)
                {
                    m_helpWasShown = false;
                    m_helpProcess.Dispose();
                    m_helpProcess = null;
                }
            }
        }

        /// <summary>
        /// Opens help at most once while a viewer is open; a start that gives no process clears the
        /// flag, so F1 can try again.
        /// </summary>
        public static void InvokeHelp()
        {
            if (m_helpWasShown == false)
            {
                m_helpWasShown = true;
                try
                {
                    // Relies on the shell association for .pdf and on the current directory
                    // holding the file; Process.Start may also return null when no new process is
                    // created.
                    m_helpProcess = Process.Start("Help.pdf");
                }
                catch (System.Exception)
                {
                    m_helpProcess = null;
                }
                m_helpWasShown = (m_helpProcess != null);
            }
        }

        internal class MessageFilter : IMessageFilter
        {
            bool IMessageFilter.PreFilterMessage(ref Message m)
            {
                // 0x100 is WM_KEYDOWN; returning true swallows F1 so no control also receives it.
                if (m.Msg == 0x100)
                {
                    if ((int)m.WParam == (int)Keys.F1)
                    {
                        Program.InvokeHelp();
                        return true ;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            System.Threading.Timer timer = null ;
            MessageFilter filter = new MessageFilter();
            Application.AddMessageFilter(filter);
            m_timer_callback = new System.Threading.TimerCallback(ProcessTimerEvent);
            // The timer polls the help process from 100 ms on; the filter is passed only as the
            // unused state object.
            timer = new System.Threading.Timer(m_timer_callback, filter, 100, 100);
            try
            {
                //These are the app names, and we will be searching for them in the firmware version file names later
                firmwareVersions[0, 0] = "zr6";
                firmwareVersions[1, 0] = "TsPro";
                firmwareVersions[2, 0] = "soloMd";
                firmwareVersions[3, 0] = "solo6ir";

                //Default versions values
                firmwareVersions[0, 1] = "0";
                firmwareVersions[1, 1] = "0";
                firmwareVersions[2, 1] = "0";
                firmwareVersions[3, 1] = "0";

                isHighSpeed = false;

              
                // Must run before the first storeLogData, since file logging stays off until the
                // config creates the logger.
                getConfigData();
                storeLogData("ZR6 Update program started");
                GetFirmwareVersions();
                

                try
                {
                    // zr6 versions are three digits from the file name, so "226" or higher allows
                    // 9 libraries; a non-numeric entry falls back to 8.
                    m_current_firmware_version = Convert.ToDouble(firmwareVersions[0, 1]) / 100;
                    if (Convert.ToDouble(firmwareVersions[0, 1]) > 225)
                    {
                        MAX_LIBRARIES = 9;
                    }
                    else
                    {
                        MAX_LIBRARIES = 8;
                    }
                }
                catch 
                {
                    MAX_LIBRARIES = 8;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // SetRegistryKey stores "1" when the user asked not to see the lesson again.
                m_already_displayed_lesson = "1".Equals(Registry.GetValue("HKEY_CURRENT_USER\\Software\\TalroVo\\ZR6", "Lesson", null));
                if (m_already_displayed_lesson)
                {
                    Application.Run(new Form_OpeningScreen(false));
                }
                else
                {
                    Application.Run(new LessonWizardStart());
                }
            }
            catch (System.Exception e)
            {

                logEvent("Program.Main Exception: " + e.Message, System.Diagnostics.EventLogEntryType.Error);
                MessageBox.Show(e.Message);
            }
            if (m_fileLog == true)
            {
                storeLogData("ZR6 Update program terminated");
                flushLogFile();
            }

            // Closes the help viewer with the tool; a process that already ended or cannot be
            // reached is ignored. The field is read once, since the timer may clear it meanwhile.
            Process helpProcess = m_helpProcess;
            if ((helpProcess != null) && (helpProcess.HasExited == false))
            {
                try
                {
                    helpProcess.CloseMainWindow();
                }
                catch (System.Exception)
                {
                }
            }
            // Only the local holds the timer: without this a release build may collect it while
            // the program runs, and F1 would then open help once only.
            GC.KeepAlive(timer);
        }

        public static void SetRegistryKey(bool set)
        {
            // Opened writable and created if absent; the Lesson value is stored as the string "1"
            // or "0".
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\TalroVo\\ZR6", true);
            if (rk == null)
            {
                rk = Registry.CurrentUser.CreateSubKey("Software\\TalroVo\\ZR6");
            }
            if (rk != null)
            {
                rk.SetValue("Lesson", (set == true) ? "1" : "0");
            }
            else
            {
                storeLogData("Could not create Registry key 'Software/TalroVo/ZR6'");
            }
            if (rk != null)
            {
                rk.Close();
            }
            // Updated even when the registry write fails, so the current session still follows the
            // choice.
            m_already_displayed_lesson = set;
        }

        /// <summary>
        /// Load the firmware hex file names to be able to see their versions
        /// The "yyy" is the firmware version number for ts-pro
        /// The "xxx" is the firmware version number for zr6
        /// "ZR6 v xxx.hex"  is the zr6 zr6 file name format, where xxx is the version
        /// "TsPro v yyy.hex"  is the ts-pro file name format, where yyy is the version
        /// This file name format has to remain the same in order for this code to work
        /// </summary>
        private static bool GetFirmwareVersions()
        {
            int version;
            bool bSuccess = false;
            OpenFileDialog ofd = new OpenFileDialog();

            string[] fileEntries = null;

            ofd.InitialDirectory = Directory.GetCurrentDirectory();
            ofd.RestoreDirectory = true;

            try
            {
                fileEntries = Directory.GetFiles(ofd.InitialDirectory + "\\Hex", "*.hex");
            }
            catch (Exception e)
            {
                storeLogData("GetFirmwareVersions: threw " + e);
                MessageBox.Show("Can not find the hex files. Please make sure the required files are in the correct location. " + e.Message);
                return false; 
            }
            foreach (string fileName in fileEntries)
            {
                bSuccess = true;
                string strVersion = string.Empty;
                string strFwName = "";
                int i = 0;
                // Strips the folder so only the bare name remains, e.g. "C:\app\Hex\ZR6 v231.hex"
                // becomes "ZR6 v231.hex".
                String modFileName = Path.GetFileName(fileName);
                if ((i = modFileName.IndexOf(" v")) < 0)
                {
                    continue;
                }                
                // A name that starts with " v" leaves strVersion empty; that, or a version that is
                // not a number ("2.h" from "zr6 v2.hex"), skips the file.
                if (i > 0)
                {
                    // Takes exactly three characters after " v": "TsPro v104.hex" gives "104" and
                    // "TsPro"; a shorter version takes part of ".hex" with it.
                    strVersion = modFileName.Substring(i + 2, 3);
                    strFwName = modFileName.Substring(0, i);
                }
                if (!int.TryParse(strVersion, out version))
                    continue;
                // Names match without case, so "ZR6" matches "zr6"; only a larger number replaces
                // the stored version.
                for (int j = 0; j < firmwareVersions.Length / 2; j++)
                {
                    if (firmwareVersions[j, 0].ToLower() == strFwName.ToLower())
                    {
                        try
                        {
                            if (Convert.ToInt32(firmwareVersions[j, 1]) < Convert.ToInt32(strVersion))
                            {
                                firmwareVersions[j, 1] = strVersion;
                            }
                        }
                        catch (Exception e)
                        {
                            // Usually a conversion error
                            Trace.WriteLine("GetFirmwareVersions exception e=" + e.Message);
                            break;
                        }
                    }
                }
            }
            return bSuccess;            
        }

        public static bool isVersionUpToDate(string device, string version)
        {
            // The device reports "solo6md" while the files are named "soloMd", so both map to the
            // same row.
            if (device.ToLower() == "solo6md")
            {
                device = "solomd";
            }
            try 
            {
                Int32 s_version = Convert.ToInt32(version);
                for (int i = 0; i < firmwareVersions.Length / 2; i++)
                {
                    if (device.ToLower() == firmwareVersions[i, 0].ToLower())
                    {
                        // Recorded for any model that matches, even one found out of date.
                        m_keypad_index = i;
                        if (s_version >= Convert.ToInt32(firmwareVersions[i, 1]))
                        { 
                            return true;     
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        public static void initEventLog()
        {
            m_eventLog = true;
            m_sSource = "Zalvazo -  ZR-6";
            m_sLog = "PC Application";
            // Creating an event source normally needs administrator rights; the exception then
            // reaches getConfigData's handler.
            if (! System.Diagnostics.EventLog.SourceExists(m_sSource))
            {
				System.Diagnostics.EventLog.CreateEventSource (m_sSource, m_sLog);
			}
        }

        public static void logEvent(string msg, System.Diagnostics.EventLogEntryType type)
        {
            if (m_eventLog == true)
            {
                System.Diagnostics.EventLog.WriteEntry(m_sSource, msg, type, 1024);
                Console.WriteLine(msg);
            }
        }

        public static void createLogFile()
        {
            if (!Directory.Exists(Directory.GetCurrentDirectory() + "\\log")) 
                Directory.CreateDirectory(Directory.GetCurrentDirectory() + "\\log");
            // DateTime.Now.ToString() follows the local culture; "/" and ":" are replaced because
            // they are not allowed in file names.
            string filename = Directory.GetCurrentDirectory()+ "\\log\\ZR6_Firmwareupdate-" + DateTime.Now.ToString().Replace("/","-").Replace(":","-") + ".log";
            m_logger = new Logger(filename);
            m_fileLog = true;
        }

        public static void flushLogFile()
        {
        }

        public static void storeLogData(string data)
        {
            if (m_fileLog == true)
            {
                m_logger.Write(true,data);
            }
        }

        public static void writeToLog(string data)
        {
            if (m_fileLog == true)
            {
                m_logger.Write(false, data);
            }
        }

        private static void getConfigData()
        {
           
            try
            {
                //Check highspeed    
                string[] highSpeed = ConfigurationManager.AppSettings.GetValues("BaudRate");
                if ((highSpeed != null) && (highSpeed.Length > 0))
                {
                    // Any value except "lowspeed" (any case), or a missing key, selects high
                    // speed.
                    isHighSpeedInConfig = (highSpeed[0].ToLower() != "lowspeed");
                }
                else
                {
                    isHighSpeedInConfig = true;
                }

                string[] fileLog = ConfigurationManager.AppSettings.GetValues("fileLog");
                if ((fileLog != null) && (fileLog.Length > 0))
                {
                    if (fileLog[0].ToLower() == "yes")
                    {
                        createLogFile();
                    }
                }
                string[] eventLog = ConfigurationManager.AppSettings.GetValues("eventLog");
                if ((eventLog != null) && (eventLog.Length > 0))
                {
                    if (eventLog[0].ToLower() == "yes")
                    {
                        initEventLog();
                    }
                }
            }
            catch(System.Exception e)
            {
                MessageBox.Show("getConfigData " + e.Message);
            }
        }
    }
}
