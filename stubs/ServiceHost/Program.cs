// Stand-in for what Windows gives the service: the service control manager, which runs the
// service's exe and calls OnStart, OnPowerEvent, OnSessionChange and OnStop; the power supply,
// which answers SystemInformation.PowerStatus from the file ac; and the display settings, which
// keep each display's refresh rate and EDID in the registry, from displays.txt. It works in its
// working folder, the machine folder, and takes commands on standard input.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;
using HarmonyLib;
using Microsoft.Win32;

namespace ServiceHost
{
    static class Program
    {
        private const string Usage = "usage: ac online | ac offline | session REASON | rate N | stop";
        private static ServiceBase service;

        static void Main()
        {
            new Harmony("ServiceHost").Patch(AccessTools.PropertyGetter(typeof(SystemInformation), nameof(SystemInformation.PowerStatus)),
                new HarmonyMethod(typeof(Program), nameof(PowerStatus)));
            foreach (string line in File.ReadAllLines("displays.txt"))
            {
                string[] display = line.Split(':');
                SetRefreshRate(display[4], Int32.Parse(display[7]));
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Enum\DISPLAY\" + display[6] + @"\Device Parameters", "EDID",
                    Enumerable.Range(0, display[8].Length / 2).Select(i => Convert.ToByte(display[8].Substring(i * 2, 2), 16)).ToArray(), RegistryValueKind.Binary);
            }

            FieldInfo runService = typeof(ServiceBase).GetField("RunService", BindingFlags.Static | BindingFlags.NonPublic);
            runService.SetValue(null, Delegate.CreateDelegate(runService.FieldType, typeof(Program).GetMethod(nameof(Run), BindingFlags.Static | BindingFlags.NonPublic)));
            typeof(MonitorRefreshRateService.MonitorRefreshRateService).Assembly.EntryPoint.Invoke(null, null);

            string command;
            while ((command = Console.ReadLine()) != null && command != "stop")
            {
                string[] words = command.Split(' ');
                if (words.Length != 2)
                {
                    Console.WriteLine(Usage);
                }
                else if (words[0] == "ac" && (words[1] == "online" || words[1] == "offline"))
                {
                    File.WriteAllText("ac", words[1] == "online" ? "Online" : "Offline");
                    Call("OnPowerEvent", PowerBroadcastStatus.PowerStatusChange);
                }
                else if (words[0] == "session" && Enum.TryParse(words[1], out SessionChangeReason reason))
                {
                    Call("OnSessionChange", Activator.CreateInstance(typeof(SessionChangeDescription),
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new object[] { reason, 1 }, null));
                }
                else if (words[0] == "rate" && Int32.TryParse(words[1], out int rate))
                {
                    SetRefreshRate(File.ReadLines("displays.txt").First().Split(':')[4], rate);
                }
                else
                {
                    Console.WriteLine(Usage);
                }
            }
            Call("OnStop");
        }

        /// <summary>
        /// ServiceBase.Run hands the services here, as it would to the service control manager.
        /// </summary>
        private static void Run(ServiceBase[] services)
        {
            service = services[0];
            Call("OnStart", new object[] { new string[0] });
        }

        private static void Call(string name, params object[] arguments)
        {
            typeof(ServiceBase).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, arguments);
        }

        private static void SetRefreshRate(string subkey, int rate)
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Hardware Profiles\UnitedVideo\CONTROL\VIDEO\" + subkey,
                "DefaultSettings.VRefresh", rate, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Harmony prefix for SystemInformation.PowerStatus: the power line status is the word in
        /// the file ac (Online or Offline), Online when there is no such file.
        /// </summary>
        private static bool PowerStatus(ref PowerStatus __result)
        {
            PowerLineStatus powerLine = File.Exists("ac") ? (PowerLineStatus)Enum.Parse(typeof(PowerLineStatus), File.ReadAllText("ac").Trim()) : PowerLineStatus.Online;
            __result = (PowerStatus)Activator.CreateInstance(typeof(PowerStatus), BindingFlags.Instance | BindingFlags.NonPublic, null,
                new object[] { BatteryChargeStatus.Unknown, -1, 1f, -1, powerLine }, null);
            return false;
        }
    }
}
