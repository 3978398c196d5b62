/*
 * Runs as a Windows service that switches a display panel's overdrive (OD) on or off through the
 * TurnOD_OnOff.exe helper, based on the user's choice in OD_Result.txt, the panel's current
 * refresh rate and whether the machine is on AC power. OnStart waits for a user session, finds the
 * built-in panel's ID and whether it supports OD, fills the ScreenInfo array from
 * GetMonitorInfo.exe, applies the rule once and then watches the video registry key and three data
 * files. Registry changes, OD_Result.txt edits, power events and session changes all reapply the
 * same rule: 60 Hz forces OD off, 144 or 240 Hz turns it on only on AC power, and any other rate
 * leaves OD as it is. An icon state is kept in Icon.txt, and a notifier helper is launched each
 * time that state changes. Static flags make the registry and file handlers act on every second
 * event and pause them while a power event is handled.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;
using RegistryUtils;
using Extensions;

namespace MonitorRefreshRateService
{
    /// <summary>
    /// Keeps all service state in instance fields plus a few static gating flags. OnStart must run
    /// before any handler, because it sets MonitorKey_Result, detectEDID, isODPanel and ScreenInfo,
    /// which every handler reads. Each handler first checks these for "fail".
    /// </summary>
    public class MonitorRefreshRateService : ServiceBase
    {
        /// <summary>
        /// Null whenever the registry is not being watched. It is created only for an OD panel, in
        /// OnStart or OnPowerEvent, and is set back to null by StopRegistryMonitor. Handlers
        /// therefore read null as "watching is paused".
        /// </summary>
        private RegistryMonitor registryMonitor = null;
        /// <summary>
        /// Whichever of the two video keys OnStart found. Every new RegistryMonitor is built on it.
        /// </summary>
        public RegistryKey MonitorKey_Result;
        /// <summary>
        /// The last OD value applied or read, normally "1" or "0", but "error" when OD_state could
        /// not read the file. fsWatcher_Changed compares it with the file to ignore unchanged
        /// content, and fsWatcher_Deleted writes it back when the file is removed.
        /// </summary>
        public string OD_status;
        /// <summary>
        /// Eight uppercase hex digits built from the helper's decimal panel ID, or "fail". It is
        /// matched by plain string equality against the EDID strings that DisplayInfoUpdate builds,
        /// to pick the panel out of the monitor list.
        /// </summary>
        public string detectEDID;
        /// <summary>
        /// Holds "YES", "NO", "fail", or whatever other text the helper printed for query "3". The
        /// handlers branch only on those three exact values, so any other text takes none of the
        /// branches.
        /// </summary>
        public string isODPanel;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Receives every diagnostic line the service writes. The constructor binds it to a custom
        /// source and log.
        /// </summary>
        private EventLog eventLog1;

        /// <summary>
        /// Returns the ID of the session attached to the physical console. ShowMessageBox uses it
        /// as the target session.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Shows a message box in a terminal-services session. When bWait is false, the call
        /// returns without waiting for the user's answer.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSSendMessage(
                IntPtr hServer,
                [MarshalAs(UnmanagedType.I4)] int SessionId,
                String pTitle,
                [MarshalAs(UnmanagedType.U4)] int TitleLength,
                String pMessage,
                [MarshalAs(UnmanagedType.U4)] int MessageLength,
                [MarshalAs(UnmanagedType.U4)] int Style,
                [MarshalAs(UnmanagedType.U4)] int Timeout,
                [MarshalAs(UnmanagedType.U4)] out int pResponse,
                bool bWait);
        /// <summary>
        /// A zero handle stands for the local server in the terminal-services API.
        /// </summary>
        public static IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        /// <summary>
        /// Sends a message box to the active console session. It uses style 0 (OK button only),
        /// timeout 0 and no wait, so resp never carries a real answer. The title and message
        /// lengths are passed as the strings' character counts.
        /// </summary>
        public static void ShowMessageBox(string message, string title)
        {
            int resp = 0;
            WTSSendMessage(
                WTS_CURRENT_SERVER_HANDLE,
                WTSGetActiveConsoleSessionId(),
                title, title.Length,
                message, message.Length,
                0 /*MB_OK*/,
                0, out resp, false);
        }

        /// <summary>
        /// Enables the power and session-change callbacks, so that OnPowerEvent and OnSessionChange
        /// are called. It then replaces the EventLog made by InitializeComponent with one bound to
        /// the custom source and log.
        /// </summary>
        public MonitorRefreshRateService()
        {

            InitializeComponent();
            //關閉機器
            this.CanHandlePowerEvent = true;
            //鎖屏與解鎖
            this.CanHandleSessionChangeEvent = true;

            eventLog1 = new EventLog();
            // The source is registered once per machine; later starts find it and only bind
            // eventLog1 to it.
            if (!EventLog.SourceExists("RefreshRateService_source"))
            {
                EventLog.CreateEventSource("RefreshRateService_source",
                    "RefreshRateService_log");
            }
            eventLog1.Source = "RefreshRateService_source";
            eventLog1.Log = "RefreshRateService_log";
        }

        /// <summary>
        /// Watches OD_Result.txt. Changed reapplies the user's choice, and Deleted recreates the
        /// file from OD_status.
        /// </summary>
        private FileSystemWatcher fsWatcher = new FileSystemWatcher();
        /// <summary>
        /// Watches HWID_Result.txt for deletion only, and rewrites the panel flag when the file
        /// disappears.
        /// </summary>
        private FileSystemWatcher fsWatcher_HWID_Result = new FileSystemWatcher();
        /// <summary>
        /// Alternates in OnRegChanged. True means the next registry event is only consumed; false
        /// means the next one is processed, after which the flag returns to true. So with the flag
        /// at true, events 1, 3, 5 are skipped and events 2, 4, 6 run CompareSetting.
        /// </summary>
        public static bool RunHandler = true;
        /// <summary>
        /// True when a power event may be processed. It is false from the moment one is accepted
        /// until its OD work ends, and any event reaching the check in that window returns at once.
        /// </summary>
        public static bool Power_RunHandler = true;
        /// <summary>
        /// The AC state seen at the last power event. It starts false, as if on battery, so the
        /// first event that arrives on AC power counts as a change.
        /// </summary>
        public static bool On_Power_Event = false;
        /// <summary>
        /// The same alternation as RunHandler, applied to Changed events of OD_Result.txt: the
        /// first event only flips the flag, and the second is handled.
        /// </summary>
        public static bool fsWatcher_Changed_RunHandler = true;
        /// <summary>
        /// Opened once, read-only, when the service object is built. It is null if the path does
        /// not exist, and OnStart then falls back to the key on the next line.
        /// </summary>
        public RegistryKey MonitorKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Hardware Profiles\UnitedVideo\CONTROL\VIDEO");
        public RegistryKey MonitorKeyRS5 = Registry.LocalMachine.OpenSubKey(@"SYSTEM\ControlSet001\Control\UnitedVideo\CONTROL\VIDEO");
        /// <summary>
        /// The size of every ScreenInformation array. Because DisplayInfoUpdate always keeps one
        /// slot empty, at most 9 monitors are stored.
        /// </summary>
        private static int MaxMonitor = 10;
        /// <summary>
        /// The last icon value written, "1" or "0". It starts as "init", so the first OD_Icon_write
        /// always differs from it, and so writes the file and notifies.
        /// </summary>
        public String OD_Icon = "init";
        /// <summary>
        /// One monitor as reported by GetMonitorInfo.exe, completed with the refresh rate and EDID
        /// read from the registry. A null EDID marks an unused slot and ends every scan loop.
        /// </summary>
        public struct ScreenInformation
        {
            public string DisplayName;
            public int ScreenWidth, ScreenHeight;
            public Int32 RefreshRate;
            public string RegistryKey;
            public string HWID;
            /// <summary>
            /// Eight hex digits taken from EDID bytes 8 to 11, with the bytes of each pair swapped
            /// (see DisplayInfoUpdate).
            /// </summary>
            public string EDID;
        }
        /// <summary>
        /// The current monitor snapshot. OnStart, power events and OD_Result.txt changes refill it
        /// in place. CompareSetting swaps in a new array when it applies a change, and
        /// OnSessionChange reads it without refreshing it.
        /// </summary>
        private ScreenInformation[] ScreenInfo = new ScreenInformation[MaxMonitor];
        /// <summary>
        /// Watches Icon.txt for deletion only, and recreates it from OD_Icon.
        /// </summary>
        private FileSystemWatcher fsWatcher_Icon = new FileSystemWatcher();

        /// <summary>
        /// Only these two rates let OD be turned on, and only on AC power. 60 Hz forces OD off, and
        /// every other rate leaves OD unchanged.
        /// </summary>
        public int REFRESH_RATE_144 = 144;
        public int REFRESH_RATE_240 = 240;

        /// <summary>
        /// Sets up, in order: the video key, the user session, the data folder and OD_Result.txt,
        /// the panel ID, OD support, HWID_Result.txt, the monitor snapshot, Icon.txt, the watchers
        /// and, for an OD panel only, the registry monitor. It ends with the first application of
        /// the OD rule.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Prefers the hardware-profile path; the ControlSet001 path is used only when the
            // first key could not be opened.
            if (MonitorKey != null)
            {
                MonitorKey_Result = MonitorKey;
            }
            else
            {
                MonitorKey_Result = MonitorKeyRS5;
            }
            eventLog1.WriteEntry("In OnStart, (OD On/Off normal spec)Initial DisplayInfo");

            string OD_Result = null;
            IntPtr hUserToken = IntPtr.Zero;
            // OnStart blocks here, polling every 3 seconds, until a user session token exists, and
            // asks the service control manager for more time on each pass, so that the start does
            // not time out before a user logs on. The display query and the icon notifier below
            // are started as that user.
            while (!ProcessExtensions.GetSessionUserToken(ref hUserToken))//wait user session
            {

                eventLog1.WriteEntry("------------------In OnStart, wait for device reboot-----------------------");
                eventLog1.WriteEntry("wait for device reboot");
                RequestAdditionalTime(5000);
                Thread.Sleep(3000); // wait for user session
                if (ProcessExtensions.GetSessionUserToken(ref hUserToken))
                {
                    break;
                }
            }

            // always check this folder exist !!!
            if (!Directory.Exists(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual"))
            {
                Directory.CreateDirectory(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual");
            }

            // A missing choice file is created with "1", so OD starts as requested on.
            if (!File.Exists(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\OD_Result.txt"))
            {
                eventLog1.WriteEntry("C:\\Users\\Public\\Roaming\\BRIVERIA\\ROG GameVisual\\OD_Result.txt not exist, create it and set default value 1.");
                WriteDataFile(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\OD_Result.txt", "1");
            }

            eventLog1.WriteEntry("C:\\Users\\Public\\Roaming\\BRIVERIA\\ROG GameVisual\\OD_Result.txt is already exist, ready to initial the OD status.");
            // Query "2" makes the helper print the panel ID as text. SetOD returns "fail" when the
            // helper could not be run or printed its failure text.
            string detectEDID_DLL = SetOD("2");
            if (detectEDID_DLL != "fail")
            {
                // The helper prints the panel ID as a decimal number, which Int64.Parse requires;
                // other text throws here. The hex form is padded to 8 digits, so 2818 becomes
                // "00000B02", as DisplayInfoUpdate builds the IDs that it is matched against.
                string hex_detectEDID = Convert.ToString(Int64.Parse(detectEDID_DLL), 16).PadLeft(8, '0');
                detectEDID = hex_detectEDID.ToUpper();
                eventLog1.WriteEntry("-------------------- detectEDID = " + detectEDID + " --------------------");
            }
            else
            {
                detectEDID = "fail";
            }

            fsWatcher.Filter = "OD_Result.txt";
            fsWatcher.IncludeSubdirectories = false;
            fsWatcher.Path = @"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\";
            fsWatcher.EnableRaisingEvents = true;
            fsWatcher.Changed += new FileSystemEventHandler(fsWatcher_Changed);
            fsWatcher.Deleted += new FileSystemEventHandler(fsWatcher_Deleted);


            //Update GL504G(M/S) IsODPanel
            if (GetProductName() == "GL504GS" || GetProductName() == "GL504GM")
            {
                if (detectEDID != "fail")
                {
                    if (detectEDID == "AF0682ED")
                    {
                        isODPanel = "YES";
                    }
                    else
                    {
                        isODPanel = "NO";
                    }
                }
                else
                {
                    isODPanel = "fail";
                }
            }
            else
            {
                isODPanel = SetOD("3");
            }
            eventLog1.WriteEntry("-------------------- isODPanel = " + isODPanel + " --------------------");

            // HWID_Result.txt gets "1" only for an OD panel. When the panel ID failed, the Changed
            // handler is detached, so edits of the choice file are ignored. If isODPanel holds
            // "fail" or other text, nothing is written here; the "fail" case is written at the end
            // of OnStart.
            if (detectEDID == "fail")
            {
                fsWatcher.Changed -= new FileSystemEventHandler(fsWatcher_Changed);
                eventLog1.WriteEntry("detectEDID fail ,BIOS not return EDID ");
                WriteDataFile(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\HWID_Result.txt", "0");
            }
            else if (isODPanel == "YES")
            {
                eventLog1.WriteEntry("OD Panel ,detectEDID = " + detectEDID);
                WriteDataFile(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\HWID_Result.txt", "1");
            }
            else if (isODPanel == "NO")
            {
                eventLog1.WriteEntry("Not OD Panel ,detectEDID = " + detectEDID);
                WriteDataFile(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\HWID_Result.txt", "0");
            }

            //Get Display Infomation
            try
            {
                // Only a NullReferenceException is caught below. The Exception thrown when
                // DisplayInfoUpdate returns false passes through and ends OnStart, so the watchers
                // and the registry monitor below are never set up in that case.
                if (!DisplayInfoUpdate(ref ScreenInfo))
                {
                    eventLog1.WriteEntry("DisplayInfoUpdate error ");
                    throw new System.Exception("DisplayInfoUpdate error ");
                }
            }
            catch (System.NullReferenceException)
            {
                eventLog1.WriteEntry("initial NullReferenceException");
            }

            // write icon status
            if (!File.Exists(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\Icon.txt"))
            {
                eventLog1.WriteEntry("C:\\Users\\Public\\Roaming\\BRIVERIA\\ROG GameVisual\\Icon.txt not exist, Create it");
                if (Power_Online())
                {
                    OD_Icon = "1";
                    eventLog1.WriteEntry("ArmouryCrate Icon On (1)");
                    WriteDataFile(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\Icon.txt", OD_Icon);
                    try
                    {
                        SendIconMessage();
                    }
                    catch (System.Exception ex)
                    {
                        eventLog1.WriteEntry("Exception ex " + ex);
                    }
                }
                else
                {
                    OD_Icon = "0";
                    eventLog1.WriteEntry("ArmouryCrate Icon Off (0)");
                    WriteDataFile(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\Icon.txt", OD_Icon);
                    try
                    {
                        SendIconMessage();
                    }
                    catch (System.Exception ex)
                    {
                        eventLog1.WriteEntry("Exception ex " + ex);
                    }
                }
            }

            // The HWID and Icon watchers handle deletion only. They are started for every kind of
            // panel, including those whose panel ID failed.
            fsWatcher_HWID_Result.Filter = "HWID_Result.txt";
            fsWatcher_HWID_Result.IncludeSubdirectories = false;
            fsWatcher_HWID_Result.Path = @"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\";
            fsWatcher_HWID_Result.EnableRaisingEvents = true;
            fsWatcher_HWID_Result.Deleted += new FileSystemEventHandler(fsWatcher_HWID_Result_Deleted);

            fsWatcher_Icon.Filter = "Icon.txt";
            fsWatcher_Icon.IncludeSubdirectories = false;
            fsWatcher_Icon.Path = @"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\";
            fsWatcher_Icon.EnableRaisingEvents = true;
            fsWatcher_Icon.Deleted += new FileSystemEventHandler(fsWatcher_Icon_Deleted);


            // The whole OD section needs a panel ID. With "fail", none of the OD work or the
            // registry monitor is set up.
            if (detectEDID != "fail")
            {
                if (isODPanel == "YES")
                {
                    // The registry monitor exists only for an OD panel. Its change events reach
                    // OnRegChanged, which calls CompareSetting on every second event.
                    registryMonitor = new RegistryMonitor(MonitorKey_Result);
                    registryMonitor.RegChanged += new EventHandler(OnRegChanged);
                    registryMonitor.Error += new ErrorEventHandler(OnError);
                    registryMonitor.Start();
                    eventLog1.WriteEntry("OD_key registryMonitor.Start");

                    // "1" or "0" from the file. An empty or unreadable file gives "error", which
                    // only reaches the logging else branch.
                    OD_status = OD_state();
                    eventLog1.WriteEntry("Initial OD_Result = " + OD_status);

                    if (OD_status == "1")
                    {
                        bool flag = false;
                        // The scan stops at the first slot without an EDID. DisplayInfoUpdate
                        // always leaves the last slot empty, so the loop ends inside the array.
                        // Every monitor whose EDID differs from the panel ID logs the error line,
                        // even when the panel is found further on.
                        for (int i = 0; ScreenInfo[i].EDID != null; i++)
                        {
                            if (ScreenInfo[i].EDID == detectEDID)
                            {
                                // Worked cases with the user's choice at "1": panel at 60 Hz gives
                                // SetOD("0") and OD_status "0" (the file keeps "1"); 144 Hz on AC
                                // gives SetOD("1"); 144 Hz on battery gives SetOD("0"); 120 Hz
                                // makes no helper call.
                                if (ScreenInfo[i].RefreshRate == 60)
                                {
                                    eventLog1.WriteEntry("Initail " + detectEDID + "  OD off when in " + ScreenInfo[i].RefreshRate + "Hz");
                                    OD_Result = SetOD("0");
                                    OD_status = "0";
                                    if (OD_Result != "fail")
                                    {
                                        flag = true;
                                    }
                                    else
                                    {
                                        flag = false;
                                    }

                                    if (flag == false)
                                    {
                                        eventLog1.WriteEntry("Error, can't set OD off");
                                    }
                                }
                                else if (ScreenInfo[i].RefreshRate == REFRESH_RATE_144 || ScreenInfo[i].RefreshRate == REFRESH_RATE_240)
                                {
                                    if (Power_Online())
                                    {
                                        eventLog1.WriteEntry("Initail " + detectEDID + "  OD on when in " + ScreenInfo[i].RefreshRate + "Hz");
                                        OD_Result = SetOD("1");
                                        OD_status = "1";
                                        if (OD_Result != "fail")
                                        {
                                            flag = true;
                                        }
                                        else
                                        {
                                            flag = false;
                                        }
                                    }
                                    else
                                    {
                                        eventLog1.WriteEntry("!Power_Online() , OD off");
                                        OD_Result = SetOD("0");
                                        OD_status = "0";
                                        if (OD_Result != "fail")
                                        {
                                            flag = true;
                                        }
                                        else
                                        {
                                            flag = false;
                                        }
                                    }
                                    if (flag == false)
                                    {
                                        eventLog1.WriteEntry("Error, can't set OD on");
                                    }
                                }
                                else
                                {
                                    eventLog1.WriteEntry("OnStart: RefreshRate not spec: " + detectEDID + "  OD on when in " + ScreenInfo[i].RefreshRate + "Hz");
                                }
                                // The icon follows the panel's rate and the AC state, not whether
                                // OD was actually set, so a 120 Hz panel on AC still gets icon
                                // "0".
                                OD_Icon_write(ScreenInfo[i].RefreshRate);
                            }
                            else
                            {
                                eventLog1.WriteEntry("Error, ScreenInfo[i].EDID != detectEDID, can't set OD on !!!!!!!");
                            }
                        }
                    }
                    else if (OD_status == "0")
                    {
                        // With the choice at "0", OD is turned off on each start. The icon is
                        // still set from the panel's rate, so on AC at 144 Hz the icon becomes "1"
                        // while OD is off.
                        bool flag = false;

                        OD_Result = SetOD("0");
                        OD_status = "0";

                        for (int i = 0; ScreenInfo[i].EDID != null; i++)
                        {
                            if (ScreenInfo[i].EDID == detectEDID)
                            {
                                OD_Icon_write(ScreenInfo[i].RefreshRate);
                            }
                        }
                        if (OD_Result != "fail")
                        {
                            flag = true;
                        }
                        else
                        {
                            flag = false;
                        }
                        if (flag == false)
                        {
                            eventLog1.WriteEntry("Error, can't set OD off");
                        }
                    }
                    else
                    {
                        eventLog1.WriteEntry("error, OD_status = " + OD_status);
                    }

                }
                else if (isODPanel == "NO")
                {
                    //Not ODPanel！
                    OD_status = "0";
                    fsWatcher.Changed -= new FileSystemEventHandler(fsWatcher_Changed);
                }
                else if (isODPanel == "fail")
                {
                    // This is the same as the panel without OD, except that HWID_Result.txt is
                    // rewritten with "0" here, because the earlier branch wrote nothing for
                    // "fail".
                    OD_status = "0";
                    fsWatcher.Changed -= new FileSystemEventHandler(fsWatcher_Changed);
                    WriteDataFile(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\HWID_Result.txt", "0");
                    eventLog1.WriteEntry("isODPanel fail ,BIOS not return isODPanel ");
                }
            }
        }

        /// <summary>
        /// Stops the registry monitor first, then detaches the OD_Result.txt and HWID_Result.txt
        /// handlers and drops those two watcher references. The Icon.txt watcher is left as it is.
        /// </summary>
        protected override void OnStop()
        {
            eventLog1.WriteEntry("In onStop.");

            StopRegistryMonitor();
            fsWatcher.Changed -= new FileSystemEventHandler(fsWatcher_Changed);
            fsWatcher.Deleted -= new FileSystemEventHandler(fsWatcher_Deleted);
            fsWatcher_HWID_Result.Deleted -= new FileSystemEventHandler(fsWatcher_HWID_Result_Deleted);
            fsWatcher = null;
            fsWatcher_HWID_Result = null;
        }

        /// <summary>
        /// Runs for every power broadcast, whatever its kind, and does nothing when the panel ID or
        /// the OD query failed. For a panel without OD it only sets and resets the gating flags.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {

            if (detectEDID != "fail" && isODPanel != "fail")
            {
                // A real change of AC state re-arms the gate. Power_Online is read twice here, and
                // both reads log a line.
                if (On_Power_Event != Power_Online())
                {
                    On_Power_Event = Power_Online();
                    Power_RunHandler = true;
                }

                // While one event is handled, the registry monitor is stopped and Changed is
                // detached, so the registry and choice-file handlers do not run during the OD work
                // below. When registryMonitor is null (no OD panel, or stopped by OnError), there
                // is nothing to pause.
                if (Power_RunHandler == true)
                {
                    eventLog1.WriteEntry("Power_event triger, block extra Power_event");
                    if (registryMonitor != null)
                    {
                        eventLog1.WriteEntry("block OnRegChanged and fsWatcher_Changed");
                        StopRegistryMonitor();
                        fsWatcher.Changed -= new FileSystemEventHandler(fsWatcher_Changed);
                    }
                    Power_RunHandler = false;
                }
                else if (Power_RunHandler == false)
                {
                    eventLog1.WriteEntry("block extra Power_event");
                    return base.OnPowerEvent(powerStatus);
                }

                String OD_Result = null;
                if (isODPanel == "YES")
                {
                    eventLog1.WriteEntry("----- Check PowerOnline Event ----- Power_Online() = " + Power_Online());
                    // On battery, OD is turned off and icon "0" is written, and the notifier is
                    // launched directly. This skips OD_Icon_write's change check, so it happens
                    // even if the icon was already "0".
                    if (Power_Online() == false)
                    {
                        bool flag = false;

                        OD_Result = SetOD("0");
                        OD_status = "0";
                        eventLog1.WriteEntry("!Power_Online() SetOD(0)");
                        eventLog1.WriteEntry("ArmouryCrate Icon Off (0)");
                        OD_Icon = "0";
                        WriteDataFile(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\Icon.txt", OD_Icon);
                        try
                        {
                            SendIconMessage();
                        }
                        catch (System.Exception ex)
                        {
                            eventLog1.WriteEntry("Exception ex " + ex);
                        }

                        if (OD_Result != "fail")
                        {
                            flag = true;
                        }
                        else
                        {
                            flag = false;
                        }

                        if (flag == false)
                        {
                            eventLog1.WriteEntry("Error, can't set OD off");
                        }
                    }
                    else if (Power_Online() == true)
                    {
                        // On AC, the user's choice is read again and the monitor snapshot is
                        // refreshed before the rate rule is applied. Here 144 or 240 Hz always
                        // calls SetOD("1").
                        OD_status = OD_state();

                        if (OD_status == "1")
                        {
                            bool flag = false;
                            if (!DisplayInfoUpdate(ref ScreenInfo))
                            {
                                eventLog1.WriteEntry("DisplayInfoUpdate error ");
                            }
                            else
                            {
                                for (int i = 0; ScreenInfo[i].EDID != null; i++)
                                {
                                    if (ScreenInfo[i].EDID == detectEDID)
                                    {
                                        if (ScreenInfo[i].RefreshRate == 60)
                                        {
                                            eventLog1.WriteEntry("OnPowerEvent ,OD_Result = 1 " + detectEDID + "  OD off when in " + ScreenInfo[i].RefreshRate + "Hz");
                                            OD_Result = SetOD("0");
                                            OD_status = "0";
                                            if (OD_Result != "fail")
                                            {
                                                flag = true;
                                            }
                                            else
                                            {
                                                flag = false;
                                            }

                                            if (flag == false)
                                            {
                                                eventLog1.WriteEntry("Error, can't set OD off");
                                            }
                                        }
                                        else if (ScreenInfo[i].RefreshRate == REFRESH_RATE_144 || ScreenInfo[i].RefreshRate == REFRESH_RATE_240)
                                        {
                                            eventLog1.WriteEntry("OnPowerEvent ,OD_Result = 1, " + detectEDID + "  OD on when in " + ScreenInfo[i].RefreshRate + "Hz");
                                            OD_Result = SetOD("1");
                                            OD_status = "1";
                                            if (OD_Result != "fail")
                                            {
                                                flag = true;
                                            }
                                            else
                                            {
                                                flag = false;
                                            }
                                            if (flag == false)
                                            {
                                                eventLog1.WriteEntry("Error, can't set OD on");
                                            }
                                        }
                                        else
                                        {
                                            eventLog1.WriteEntry("OnPowerEvent: RefreshRate not spec: " + detectEDID + "  OD on when in " + ScreenInfo[i].RefreshRate + "Hz");
                                        }
                                        OD_Icon_write(ScreenInfo[i].RefreshRate);
                                    }
                                }
                            }
                        }
                        else if (OD_status == "0")
                        {
                            // OD is turned off whatever the rate. The icon is then taken from the
                            // refreshed rate, and SetOD's result is checked only after that.
                            eventLog1.WriteEntry("OnPowerEvent ： SetOD = 0");
                            bool flag = false;

                            OD_Result = SetOD("0");
                            OD_status = "0";
                            eventLog1.WriteEntry("OnPowerEvent ： SetOD = 0 successfully. ");
                            if (!DisplayInfoUpdate(ref ScreenInfo))
                            {
                                eventLog1.WriteEntry("DisplayInfoUpdate error ");
                            }
                            else
                            {
                                for (int i = 0; ScreenInfo[i].EDID != null; i++)
                                {
                                    if (ScreenInfo[i].EDID == detectEDID)
                                    {
                                        OD_Icon_write(ScreenInfo[i].RefreshRate);
                                    }
                                }
                            }
                            eventLog1.WriteEntry("OnPowerEvent  OD_Result = 0, OD off ");
                            if (OD_Result != "fail")
                            {
                                flag = true;
                            }
                            else
                            {
                                flag = false;
                            }

                            if (flag == false)
                            {
                                eventLog1.WriteEntry("Error, can't set OD off");
                            }
                        }
                    }
                }

                // Reopens the gate. An exception thrown before this line would leave it closed,
                // and every later power event would then return early.
                Power_RunHandler = true;
                // Recreates the monitor and reattaches the Changed handler, once, whenever
                // registryMonitor is null on an OD panel; OnStart gives them to no other panel.
                // This also covers a monitor that OnError stopped; no other code restarts one.
                if (registryMonitor == null && isODPanel == "YES")
                {
                    eventLog1.WriteEntry("Resume OnRegChanged and fsWatcher_Changed");
                    registryMonitor = new RegistryMonitor(MonitorKey_Result);
                    registryMonitor.RegChanged += new EventHandler(OnRegChanged);
                    registryMonitor.Error += new ErrorEventHandler(OnError);
                    registryMonitor.Start();
                    // Removing before adding keeps exactly one Changed subscription, even if the
                    // handler was still attached. Removing a delegate that is not attached changes
                    // nothing.
                    fsWatcher.Changed -= new FileSystemEventHandler(fsWatcher_Changed);
                    fsWatcher.Changed += new FileSystemEventHandler(fsWatcher_Changed);
                }
                eventLog1.WriteEntry("Power_event end, Receive New Power_event");
            }
            return base.OnPowerEvent(powerStatus);
        }


        /// <summary>
        /// Recreates HWID_Result.txt right after it is deleted: "1" for an OD panel, "0" for
        /// anything else, including "fail" and unknown text.
        /// </summary>
        private void fsWatcher_HWID_Result_Deleted(object sender, FileSystemEventArgs e)
        {
            eventLog1.WriteEntry(e.FullPath + " is Deleted");
            if (isODPanel == "YES")
            {
                eventLog1.WriteEntry("OD Panel ,detectEDID = " + detectEDID);
                WriteDataFile(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\HWID_Result.txt", "1");
            }
            else if (isODPanel == "NO")
            {
                eventLog1.WriteEntry("Not OD Panel ,detectEDID = " + detectEDID);
                WriteDataFile(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\HWID_Result.txt", "0");
            }
            else
            {
                WriteDataFile(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\HWID_Result.txt", "0");
            }
        }

        // when this file delete, create again
        void fsWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            eventLog1.WriteEntry(e.FullPath + " is Deleted");

            if (!File.Exists(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\OD_Result.txt"))
            {

                eventLog1.WriteEntry("C:\\Users\\Public\\Roaming\\BRIVERIA\\ROG GameVisual\\OD_Result.txt not exist, Create it");
                WriteDataFile(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\OD_Result.txt", OD_status);
            }
        }

        /// <summary>
        /// Writes a file in the data folder unless the file or the folder is a link. Any user may
        /// put a link there, and the service would write through it with its own rights.
        /// </summary>
        private void WriteDataFile(string path, string contents)
        {
            // The folder's attributes are always read, so the folder must exist or GetAttributes
            // throws. The file's attributes are added only when the file exists. For example, a
            // plain folder with a file that is a symbolic link gives a union containing
            // ReparsePoint, so nothing is written.
            FileAttributes attributes = File.GetAttributes(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual");
            if (File.Exists(path))
            {
                attributes |= File.GetAttributes(path);
            }
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                eventLog1.WriteEntry(path + " or its folder is a link, not written");
                return;
            }
            File.WriteAllText(path, contents);
        }

        // when this file delete, create again
        void fsWatcher_Icon_Deleted(object sender, FileSystemEventArgs e)
        {
            eventLog1.WriteEntry(e.FullPath + " is Deleted");

            if (!File.Exists(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\Icon.txt"))
            {
                eventLog1.WriteEntry("C:\\Users\\Public\\Roaming\\BRIVERIA\\ROG GameVisual\\Icon.txt not exist, Create it");
                WriteDataFile(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\Icon.txt", OD_Icon);
            }
        }

        /// <summary>
        /// The first event of each pair only flips the flag; the second does the work and sets the
        /// flag back to true at the end.
        /// </summary>
        void fsWatcher_Changed(object sender, FileSystemEventArgs e)
        {

            if (fsWatcher_Changed_RunHandler == true)
            {
                fsWatcher_Changed_RunHandler = false;
            }
            else
            {
                string OD_Result = null;

                eventLog1.WriteEntry(e.FullPath + " is changed");

                // The file is read twice, once to compare and once to store. When the content
                // matches OD_status, for example "0" again after OD was forced off at 60 Hz,
                // nothing happens.
                if (OD_status == OD_state())
                {
                    eventLog1.WriteEntry("Same OD_Result = " + OD_status + " not work");
                }
                else
                {

                    OD_status = OD_state();
                    eventLog1.WriteEntry("OD_Result = " + OD_status);

                    // With the choice at "1", the snapshot is refreshed and the rate rule is
                    // applied. This branch does not update the icon. On battery at 144 or 240 Hz,
                    // no helper call is made and OD_status stays "1".
                    if (OD_status == "1")
                    {
                        bool flag = false;
                        if (!DisplayInfoUpdate(ref ScreenInfo))
                        {
                            eventLog1.WriteEntry("DisplayInfoUpdate error ");
                        }
                        else
                        {
                            for (int i = 0; ScreenInfo[i].EDID != null; i++)
                            {
                                if (ScreenInfo[i].EDID == detectEDID)
                                {
                                    if (ScreenInfo[i].RefreshRate == 60)
                                    {
                                        eventLog1.WriteEntry("OD_Result change to 1 " + detectEDID + "  OD off when in " + ScreenInfo[i].RefreshRate + "Hz");
                                        OD_Result = SetOD("0");
                                        OD_status = "0";
                                        if (OD_Result != "fail")
                                        {
                                            flag = true;
                                        }
                                        else
                                        {
                                            flag = false;
                                        }

                                        if (flag == false)
                                        {
                                            eventLog1.WriteEntry("Error, can't set OD off");
                                        }
                                    }
                                    else if (ScreenInfo[i].RefreshRate == REFRESH_RATE_144 || ScreenInfo[i].RefreshRate == REFRESH_RATE_240)
                                    {
                                        if (Power_Online())
                                        {
                                            eventLog1.WriteEntry("OD_Result change to 1, " + detectEDID + "  OD on when in " + ScreenInfo[i].RefreshRate + "Hz");
                                            OD_Result = SetOD("1");
                                            OD_status = "1";
                                            if (OD_Result != "fail")
                                            {
                                                flag = true;
                                            }
                                            else
                                            {
                                                flag = false;
                                            }
                                        }
                                        else
                                        {
                                            eventLog1.WriteEntry("!Power_Online() , OD off");
                                            flag = true;
                                        }
                                        if (flag == false)
                                        {
                                            eventLog1.WriteEntry("Error, can't set OD on");
                                        }
                                    }
                                    else
                                    {
                                        eventLog1.WriteEntry("fsWatcher_Changed: RefreshRate not spec: " + detectEDID + "  OD on when in " + ScreenInfo[i].RefreshRate + "Hz");
                                    }
                                }
                            }
                        }
                    }
                    else if (OD_status == "0")
                    {
                        // With the choice at "0", OD is turned off only while the registry monitor
                        // exists. During power handling or after OnError, OD_status becomes "0"
                        // but nothing is applied.
                        if (registryMonitor != null)
                        {
                            bool flag = false;

                            OD_Result = SetOD("0");
                            OD_status = "0";

                            if (!DisplayInfoUpdate(ref ScreenInfo))
                            {
                                eventLog1.WriteEntry("DisplayInfoUpdate error ");
                            }
                            else
                            {
                                for (int i = 0; ScreenInfo[i].EDID != null; i++)
                                {
                                    if (ScreenInfo[i].EDID == detectEDID)
                                    {
                                        OD_Icon_write(ScreenInfo[i].RefreshRate);
                                    }
                                }
                            }
                            if (OD_Result != "fail")
                            {
                                flag = true;
                            }
                            else
                            {
                                flag = false;
                            }

                            if (flag == false)
                            {
                                eventLog1.WriteEntry("Error, can't set OD off");
                            }
                        }
                    }
                    else
                    {
                        eventLog1.WriteEntry("error, OD_status = " + OD_status);
                    }
                }
                // Reset only on the handled half of the pair, so the next Changed event is
                // consumed again.
                fsWatcher_Changed_RunHandler = true;
            }
        }

        /// <summary>
        /// Returns the last line of OD_Result.txt. It returns "error" when the file is empty,
        /// because the loop never runs, or when it cannot be opened or read.
        /// </summary>
        public String OD_state()
        {
            string OD_Result = "error";
            try
            {
                StreamReader file = new StreamReader(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\OD_Result.txt");
                while ((file.EndOfStream) == false)
                {
                    OD_Result = file.ReadLine();
                }
                file.Close();
            }
            catch (Exception ex)
            {
                eventLog1.WriteEntry(ex + " can't read C:\\Users\\Public\\Roaming\\BRIVERIA\\ROG GameVisual\\OD_Result.txt");
            }

            return OD_Result;
        }

        /// <summary>
        /// Skips every first registry event and calls CompareSetting on every second. RunHandler is
        /// static, so the alternation carries over across monitor restarts.
        /// </summary>
        private void OnRegChanged(object sender, EventArgs e)
        {
            if (RunHandler == true)
            {
                eventLog1.WriteEntry(" Registry Change blcok ");
                RunHandler = false;
            }
            else
            {
                if (CompareSetting(ref ScreenInfo))
                {
                    eventLog1.WriteEntry(" Registry has changed ,RefreshRate change ");
                }
                RunHandler = true;
            }
        }

        /// <summary>
        /// Stops and drops the monitor after a watch error. Only OnPowerEvent creates a new one
        /// afterwards.
        /// </summary>
        private void OnError(object sender, ErrorEventArgs e)
        {
            StopRegistryMonitor();
        }
        /// <summary>
        /// Calling this twice is harmless, because the second call finds null. Setting null is what
        /// the power and file handlers read as "paused".
        /// </summary>
        private void StopRegistryMonitor()
        {
            if (registryMonitor != null)
            {
                registryMonitor.Stop();
                registryMonitor.RegChanged -= new EventHandler(OnRegChanged);
                registryMonitor.Error -= new ErrorEventHandler(OnError);
                registryMonitor = null;
            }
        }
        /// <summary>
        /// Runs GetMonitorInfo.exe in the user session and parses its colon-separated output into
        /// the given array. Each monitor then gets its refresh rate and EDID from the registry. It
        /// returns false only when the helper cannot be started, and leaves the array untouched in
        /// that case.
        /// </summary>
        public bool DisplayInfoUpdate(ref ScreenInformation[] ScreenInfo)
        {
            bool flag = false;
            string helperPath = Application.StartupPath;
            helperPath += @"\GetMonitorInfo.exe";
            // Waits for any running copy of the helper to exit before starting a new one, so two
            // runs never overlap.
            foreach (Process p in Process.GetProcessesByName("GetMonitorInfo"))
            {
                eventLog1.WriteEntry("wait GetMonitorInfo.exe end");
                p.WaitForExit();
            }

            flag = ProcessExtensions.StartProcessAsCurrentUser(helperPath, null, null, false);
            if (!flag)
            {
                eventLog1.WriteEntry("Error, can't excute GetMonitorInfo.exe");
                return false;
            }
            // Polls every 100 ms, with no time limit, until ProcessExtensions.Outputreturn gives
            // text, and logs a line on each pass.
            while (ProcessExtensions.Outputreturn() == null)
            {
                Thread.Sleep(100);
                eventLog1.WriteEntry("Null occur Thread.Sleep(100), " + ProcessExtensions.Outputreturn());
            }

            // Each monitor takes seven fields: 0 name, 1 width, 2 height, 3 unused here, 4 video
            // subkey name, 5 HWID, 6 device path under Enum\DISPLAY.
            string[] strArray = ProcessExtensions.Outputreturn().Split(':');

            int index = 0;

            // There are seven colon-separated fields per monitor, so 22 fields give 3 monitors and
            // the spare field is ignored. One slot is always held back: with MaxMonitor = 10 at
            // most 9 entries are written. The last slot keeps a null EDID, so every "EDID != null"
            // scan loop stops before the end of the array. Slots past monitorCount are cleared,
            // so no monitor from an earlier call on the same array stays visible to those loops.
            int monitorCount = Math.Min(strArray.Length / 7, ScreenInfo.Length - 1);
            Array.Clear(ScreenInfo, monitorCount, ScreenInfo.Length - monitorCount);

            for (int monitorCounter = 0; monitorCounter < monitorCount; monitorCounter++)
            {
                ScreenInfo[monitorCounter].DisplayName = strArray[index];
                // A failed TryParse leaves 0 in the field and is only logged.
                if (!Int32.TryParse(strArray[index + 1], out ScreenInfo[monitorCounter].ScreenWidth))
                {
                    eventLog1.WriteEntry("Error, can't parse screen width.");
                }
                if (!Int32.TryParse(strArray[index + 2], out ScreenInfo[monitorCounter].ScreenHeight))
                {
                    eventLog1.WriteEntry("Error, can't parse screen height.");
                }

                // Get reg key number
                try
                {
                    // The refresh rate comes from DefaultSettings.VRefresh under the
                    // hardware-profile path, and from the ControlSet001 path when that key is
                    // missing. If both are missing or the value is not a number, the exception is
                    // logged and RefreshRate keeps the slot's previous value, which is 0 for a new
                    // array.
                    string DisplayInfoReg_ind = @"SYSTEM\CurrentControlSet\Hardware Profiles\UnitedVideo\CONTROL\VIDEO\";
                    DisplayInfoReg_ind += strArray[index + 4];

                    string DisplayInfoReg_ind_RS5 = @"SYSTEM\ControlSet001\Control\UnitedVideo\CONTROL\VIDEO\";
                    DisplayInfoReg_ind_RS5 += strArray[index + 4];

                    RegistryKey DisplayInfoReg_ind_Check = Registry.LocalMachine.OpenSubKey(DisplayInfoReg_ind);

                    if (DisplayInfoReg_ind_Check != null)
                    {
                        string refreshRateValue = DisplayInfoReg_ind_Check.GetValue("DefaultSettings.VRefresh").ToString();
                        DisplayInfoReg_ind_Check.Close();
                        ScreenInfo[monitorCounter].RefreshRate = Int32.Parse(refreshRateValue);
                    }
                    else
                    {
                        RegistryKey DisplayInfoReg_ind_RS5_Check = Registry.LocalMachine.OpenSubKey(DisplayInfoReg_ind_RS5);
                        string refreshRateValue = DisplayInfoReg_ind_RS5_Check.GetValue("DefaultSettings.VRefresh").ToString();
                        DisplayInfoReg_ind_RS5_Check.Close();
                        ScreenInfo[monitorCounter].RefreshRate = Int32.Parse(refreshRateValue);
                    }


                }
                catch (Exception)
                {
                    eventLog1.WriteEntry("Error, can't get refresh rate from registry.");
                }

                // Field 3 is skipped; the subkey name from field 4 is stored.
                ScreenInfo[monitorCounter].RegistryKey = strArray[index + 4];
                ScreenInfo[monitorCounter].HWID = strArray[index + 5];

                // The EDID bytes are read from the Device Parameters key of the device path in
                // field 6. A missing key or value leaves edid null.
                string EDID_ind = "SYSTEM\\CurrentControlSet\\Enum\\DISPLAY\\";
                EDID_ind += strArray[index + 6];
                EDID_ind += "\\Device Parameters";
                byte[] edid = null;
                try
                {
                    RegistryKey edidKey = Registry.LocalMachine.OpenSubKey(EDID_ind);
                    if (edidKey != null)
                    {
                        edid = edidKey.GetValue("EDID") as byte[];
                        edidKey.Close();
                    }
                }
                catch (Exception)
                {
                    eventLog1.WriteEntry("Error, can't get EDID from registry.");
                }
                // Cleared first because += on null starts a fresh string. A slot with no EDID
                // stays null, and that ends every scan at this monitor.
                ScreenInfo[monitorCounter].EDID = null;

                if (edid != null)
                {
                    // Takes only bytes 8 to 11, each pair with its bytes swapped. For example,
                    // bytes 12 34 56 78 give "3412" + "7856" = "34127856". An EDID shorter than 12
                    // bytes gives a shorter string or none.
                    for (int j = 0; j < edid.Length; ++j)
                    {
                        if ((j == 9) || (j == 11))
                            ScreenInfo[monitorCounter].EDID += edid[j].ToString("X2") + edid[j - 1].ToString("X2");
                    }
                }

                eventLog1.WriteEntry("DisplayInfoUpdate DisplayName = " + ScreenInfo[monitorCounter].DisplayName + "\r\n" +
                    "ScreenWidth = " + ScreenInfo[monitorCounter].ScreenWidth + "\r\n" +
                    "ScreenHeight = " + ScreenInfo[monitorCounter].ScreenHeight + "\r\n" +
                    "RefreshRate = " + ScreenInfo[monitorCounter].RefreshRate + "\r\n" +
                    "RegistryKey = " + ScreenInfo[monitorCounter].RegistryKey + "\r\n" +
                    "HWID = " + ScreenInfo[monitorCounter].HWID + "\r\n" +
                    "EDID = " + ScreenInfo[monitorCounter].EDID
                );

                index = index + 7;
            }

            // True whenever the helper started, even if some fields failed to parse.
            return flag;
        }
        /// <summary>
        /// Takes a fresh snapshot and compares the panel's refresh rate with the old one, then
        /// applies the rate rule to the new rate. The array is swapped in only when the rule ran
        /// without a helper failure. Because the old array is kept otherwise, for example after a
        /// change to 120 Hz, the next comparison is still made against the old rate.
        /// </summary>
        public bool CompareSetting(ref ScreenInformation[] oldInfo)
        { // Compare OD profile and current refresh rate

            bool flag = false, noDisplay = true;
            ScreenInformation[] newInfo = new ScreenInformation[MaxMonitor];

            if (!DisplayInfoUpdate(ref newInfo))
            {
                eventLog1.WriteEntry("DisplayInfoUpdate error ");
            }
            else
            {
                // Works only with monitors that carry the panel ID in both snapshots. For example,
                // old 144 Hz and new 60 Hz give SetOD("0") and flag true.
                for (int i = 0; oldInfo[i].EDID != null; i++)
                {
                    if (oldInfo[i].EDID == detectEDID)
                    {
                        for (int j = 0; newInfo[j].EDID != null; j++)
                        {
                            if (newInfo[j].EDID == detectEDID && newInfo[j].RefreshRate != oldInfo[i].RefreshRate)
                            {
                                if (newInfo[j].RefreshRate == 60)
                                {
                                    eventLog1.WriteEntry("Registry chanage " + detectEDID + "  OD off when change to " + newInfo[j].RefreshRate + "Hz");
                                    string OD_Result = SetOD("0");
                                    OD_status = "0";

                                    if (OD_Result != "fail")
                                    {
                                        flag = true;
                                    }
                                    else
                                    {
                                        flag = false;
                                    }
                                }
                                else if (newInfo[j].RefreshRate == REFRESH_RATE_144 || newInfo[j].RefreshRate == REFRESH_RATE_240)
                                {
                                    if (Power_Online() == true)
                                    {
                                        eventLog1.WriteEntry("Registry chanage " + detectEDID + "  OD on when change to " + newInfo[j].RefreshRate + "Hz");
                                        string OD_Result = SetOD("1");
                                        OD_status = "1";

                                        if (OD_Result != "fail")
                                        {
                                            flag = true;
                                        }
                                        else
                                        {
                                            flag = false;
                                        }
                                    }
                                    else
                                    {
                                        eventLog1.WriteEntry("!Power_Online() , OD off");
                                        flag = true;
                                    }

                                }
                                else
                                {
                                    eventLog1.WriteEntry("New RefreshRate is't spec: " + detectEDID + " change RefreshRate =" + newInfo[j].RefreshRate);
                                }
                                OD_Icon_write(newInfo[j].RefreshRate);
                            }
                        }
                        // Set when the old snapshot held the panel, whether or not its rate
                        // changed.
                        noDisplay = false;
                    }
                }

                // When the old snapshot lacked the panel, the new rate is applied without any
                // comparison.
                if (noDisplay) // some strange error happen
                {
                    eventLog1.WriteEntry("oldInfo not detect =" + detectEDID);

                    for (int i = 0; newInfo[i].EDID != null; i++)
                    {
                        if (newInfo[i].EDID == detectEDID)
                        {
                            if (newInfo[i].RefreshRate == 60)
                            {
                                eventLog1.WriteEntry("Registry chanage " + detectEDID + "  OD off when change to " + newInfo[i].RefreshRate + "Hz");
                                string OD_Result = SetOD("0");
                                OD_status = "0";

                                if (OD_Result != "fail")
                                {
                                    flag = true;
                                }
                                else
                                {
                                    flag = false;
                                }
                            }
                            else if (newInfo[i].RefreshRate == REFRESH_RATE_144 || newInfo[i].RefreshRate == REFRESH_RATE_240)
                            {
                                eventLog1.WriteEntry("Registry chanage " + detectEDID + "  OD on when change to " + newInfo[i].RefreshRate + "Hz");
                                if (Power_Online())
                                {
                                    string OD_Result = SetOD("1");
                                    OD_status = "1";

                                    if (OD_Result != "fail")
                                    {
                                        flag = true;
                                    }
                                    else
                                    {
                                        flag = false;
                                    }
                                }
                                else
                                {
                                    eventLog1.WriteEntry("!Power_Online() , OD off");
                                    flag = true;
                                }
                            }
                            else
                            {
                                eventLog1.WriteEntry("New RefreshRate is't spec: " + detectEDID + "change RefreshRate =" + newInfo[i].RefreshRate);
                            }
                            OD_Icon_write(newInfo[i].RefreshRate);
                        }
                    }
                }

                // flag holds the outcome of the last case handled. oldInfo is a ref parameter, so
                // the caller's ScreenInfo now points to newInfo.
                if (flag)
                {
                    oldInfo = newInfo;
                    return true;
                }
            }
            eventLog1.WriteEntry(" RefreshRate not change");
            return false;
        }

        /// <summary>
        /// Runs TurnOD_OnOff.exe with the argument line on standard input and returns everything it
        /// printed. Its caller uses "0" and "1" to set OD, "2" for the panel ID and "3" for OD
        /// support. It returns "fail" when the helper cannot be started, throws, or prints the
        /// fixed failure text.
        /// </summary>
        public String SetOD(String OnOff)
        {
            try
            {
                string helperPath = Application.StartupPath;
                helperPath += @"\TurnOD_OnOff.exe";
                // Waits for any running copy to exit, so two helper runs never overlap.
                foreach (Process p in Process.GetProcessesByName("TurnOD_OnOff"))
                {
                    eventLog1.WriteEntry("wait TurnOD_OnOff.exe end");
                    p.WaitForExit();
                }

                var myProcess = new Process
                {
                    StartInfo =
                    {
                        FileName = helperPath,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardInput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                    }
                };
                myProcess.Start();
                // ReadToEnd blocks until the helper closes its output, so the wait that follows is
                // short. The output is compared without trimming, so only an exact match with the
                // failure text gives "fail".
                myProcess.StandardInput.WriteLine(OnOff);

                // wait for retun
                string processOutput = myProcess.StandardOutput.ReadToEnd();
                myProcess.WaitForExit();
                myProcess.Close();
                eventLog1.WriteEntry("TurnOD_OnOff Output = " + processOutput);
                if ((processOutput == "InitializeATKACPIDevice Fail") || (processOutput == null))
                {
                    return "fail";
                }
                return processOutput;
            }
            catch (System.ComponentModel.Win32Exception exception)
            {
                eventLog1.WriteEntry("Win32 Exception：" + exception.ToString());
                return "fail";
            }
            catch (Exception exception)
            {
                eventLog1.WriteEntry("Exception: " + exception.ToString());
                return "fail";
            }
        }

        /// <summary>
        /// True only when the power line status is Online. Offline and Unknown both count as
        /// battery. Each call writes a log line.
        /// </summary>
        public bool Power_Online()
        {

            bool Power_state = false;
            string status = SystemInformation.PowerStatus.PowerLineStatus.ToString();
            eventLog1.WriteEntry(" Power_State = " + status);
            if (status == "Online")
            {
                Power_state = true;
            }

            return Power_state;
        }
        /// <summary>
        /// Derives the icon from AC power and rate: "1" only on AC at 144 or 240 Hz, otherwise "0".
        /// It writes Icon.txt and launches the notifier only when the value differs from OD_Icon.
        /// For example, two calls at 144 Hz on AC notify once.
        /// </summary>
        public void OD_Icon_write(int RefreshRate)
        {
            string pre_Icon = OD_Icon;
            eventLog1.WriteEntry("OD_Icon_write: " + RefreshRate + "Hz, AC Power:" + Power_Online());
            if (Power_Online())
            {
                if (RefreshRate == REFRESH_RATE_144 || RefreshRate == REFRESH_RATE_240)
                {
                    OD_Icon = "1";
                    if (pre_Icon != OD_Icon)
                    {
                        eventLog1.WriteEntry("ArmouryCrate Icon On (1)");
                        WriteDataFile(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\Icon.txt", OD_Icon);
                        try
                        {
                            SendIconMessage();
                        }
                        catch (System.Exception ex)
                        {
                            eventLog1.WriteEntry("Exception ex " + ex);
                        }
                    }
                }
                else
                {
                    OD_Icon = "0";
                    if (pre_Icon != OD_Icon)
                    {
                        eventLog1.WriteEntry("ArmouryCrate Icon Off (0)");
                        WriteDataFile(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\Icon.txt", OD_Icon);
                        try
                        {
                            SendIconMessage();
                        }
                        catch (System.Exception ex)
                        {
                            eventLog1.WriteEntry("Exception ex " + ex);
                        }
                    }
                }
            }
            else
            {
                eventLog1.WriteEntry("OD_Icon_write: without AC power so set icon to off");
                OD_Icon = "0";
                if (pre_Icon != OD_Icon)
                {
                    eventLog1.WriteEntry("ArmouryCrate Icon Off (0)");
                    WriteDataFile(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\Icon.txt", OD_Icon);
                    try
                    {
                        SendIconMessage();
                    }
                    catch (System.Exception ex)
                    {
                        eventLog1.WriteEntry("Exception ex " + ex);
                    }
                }
            }
        }
        /// <summary>
        /// Launches the notifier helper in the user session without arguments. A failed start is
        /// only logged, and callers wrap the call to log any exception.
        /// </summary>
        public void SendIconMessage()
        {
            bool flag = false;
            string helperPath = Application.StartupPath;
            helperPath += @"\NotifyArmouryCrate.exe";

            flag = ProcessExtensions.StartProcessAsCurrentUser(helperPath, null, null, false);
            if (!flag)
            {
                eventLog1.WriteEntry("Error, can't excute NotifyArmouryCrate.exe");
            }
        }
        /// <summary>
        /// Returns the Product of the last Win32_BaseBoard instance, "N/A" when that property is
        /// null, and an empty string when WMI fails or returns no instances.
        /// </summary>
        private string GetProductName()
        {
            string product = "";

            try
            {
                ManagementClass mc = new ManagementClass("Win32_BaseBoard");

                foreach (ManagementObject mo in mc.GetInstances())
                {
                    product = (mo["Product"] == null) ? "N/A" : mo["Product"].ToString();
                }
            }
            catch (Exception)
            {

            }

            return product;
        }
        /// <summary>
        /// Reapplies the OD rule on every session change, such as a lock or unlock, using the
        /// cached ScreenInfo without refreshing it. The rate used is therefore the one from the
        /// last refresh. The rest mirrors the OD section of OnStart.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription Description)
        {
            String OD_Result = null;
            if (detectEDID != "fail")
            {
                if (isODPanel == "YES")
                {
                    eventLog1.WriteEntry("OnSessionChange ： In OnSessionChange function, ready to set OD status.");

                    OD_status = OD_state();
                    eventLog1.WriteEntry("OnSessionChange ： Initial OD_Result = " + OD_status);

                    if (OD_status == "1")
                    {
                        bool flag = false;
                        for (int i = 0; ScreenInfo[i].EDID != null; i++)
                        {
                            if (ScreenInfo[i].EDID == detectEDID)
                            {
                                if (ScreenInfo[i].RefreshRate == 60)
                                {
                                    eventLog1.WriteEntry("OnSessionChange ： Initail " + detectEDID + "  OD off when in " + ScreenInfo[i].RefreshRate + "Hz");
                                    OD_Result = SetOD("0");
                                    OD_status = "0";
                                    if (OD_Result != "fail")
                                    {
                                        flag = true;
                                    }
                                    else
                                    {
                                        flag = false;
                                    }
                                    if (flag == false)
                                    {
                                        eventLog1.WriteEntry("OnSessionChange ： Error, can't set OD off");
                                    }
                                }
                                else if (ScreenInfo[i].RefreshRate == REFRESH_RATE_144 || ScreenInfo[i].RefreshRate == REFRESH_RATE_240)
                                {
                                    if (Power_Online() == true)
                                    {
                                        eventLog1.WriteEntry("OnSessionChange ： Initail " + detectEDID + "  OD on when in " + ScreenInfo[i].RefreshRate + "Hz");
                                        OD_Result = SetOD("1");
                                        OD_status = "1";
                                        if (OD_Result != "fail")
                                        {
                                            flag = true;
                                        }
                                        else
                                        {
                                            flag = false;
                                        }
                                    }
                                    else
                                    {
                                        eventLog1.WriteEntry("OnSessionChange ： !Power_Online() , OD off");
                                        OD_Result = SetOD("0");
                                        OD_status = "0";
                                        if (OD_Result != "fail")
                                        {
                                            flag = true;
                                        }
                                        else
                                        {
                                            flag = false;
                                        }
                                    }
                                    if (flag == false)
                                    {
                                        eventLog1.WriteEntry("OnSessionChange ： Error, can't set OD on");
                                    }
                                }
                                else
                                {
                                    eventLog1.WriteEntry("OnSessionChange: RefreshRate not spec: " + detectEDID + "  OD on when in " + ScreenInfo[i].RefreshRate + "Hz");
                                }
                                OD_Icon_write(ScreenInfo[i].RefreshRate);
                            }
                            else
                            {
                                eventLog1.WriteEntry("OnSessionChange ： Error, ScreenInfo[i].EDID != detectEDID, can't set OD on !!!!!!!");
                            }
                        }
                    }
                    else if (OD_status == "0")
                    {
                        bool flag = false;

                        OD_Result = SetOD("0");
                        OD_status = "0";
                        for (int i = 0; ScreenInfo[i].EDID != null; i++)
                        {
                            if (ScreenInfo[i].EDID == detectEDID)
                            {
                                OD_Icon_write(ScreenInfo[i].RefreshRate);
                            }
                        }
                        if (OD_Result != "fail")
                        {
                            flag = true;
                        }
                        else
                        {
                            flag = false;
                        }
                        if (flag == false)
                        {
                            eventLog1.WriteEntry("OnSessionChange ： Error, can't set OD off");
                        }
                    }
                    else
                    {
                        eventLog1.WriteEntry("OnSessionChange ： error, OD_status = " + OD_status);
                    }
                }
                else if (isODPanel == "NO")
                {
                    OD_status = "0";
                    // This is repeated on each session change; removing an absent handler changes
                    // nothing.
                    fsWatcher.Changed -= new FileSystemEventHandler(fsWatcher_Changed);
                }
                else if (isODPanel == "fail")
                {
                    OD_status = "0";
                    fsWatcher.Changed -= new FileSystemEventHandler(fsWatcher_Changed);
                    WriteDataFile(@"C:\Users\Public\Roaming\BRIVERIA\ROG GameVisual\HWID_Result.txt", "0");
                    eventLog1.WriteEntry("OnSessionChange ： isODPanel fail ,BIOS not return isODPanel ");
                }
            }

        }

        /// <summary>
        /// Disposes the designer container when one exists; eventLog1 is not part of it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Creates the designer EventLog (replaced later in the constructor) and sets the service
        /// name "RefreshRateService".
        /// </summary>
        private void InitializeComponent()
        {
            this.eventLog1 = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            this.ServiceName = "RefreshRateService";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();
        }
    }
}
