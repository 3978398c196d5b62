/*
 * Runs the service end to end, each test on a fresh copy of the sample machine folder: the
 * constructor copies it and Dispose kills the host and deletes it. A test first edits the copy's
 * files, then calls Start, which launches the host and waits for OnStart, then types host commands
 * and polls the files the service and helpers write. Data needs the service's data folder, so it
 * works only after Start. xUnit creates a new instance for every test, so no test sees another's
 * machine folder or host process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MonitorRefreshRateService.Tests
{
    /// <summary>
    /// Each test starts the service with stubs/run-service on its own copy of the sample machine
    /// (the OD panel at 144 Hz and an external display at 60 Hz, on AC), types the host's
    /// commands, and reads what the service wrote.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Four ".." steps climb from the test output folder (tests/bin/CONFIG/TARGET) back to the
        /// project root that holds stubs/.
        /// </summary>
        private static readonly string Project = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        /// <summary>
        /// A random name under the temp folder, so every test gets its own machine folder.
        /// </summary>
        private readonly string machine = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private Process host;

        public ServiceTests()
        {
            string sample = Path.Combine(Project, "stubs", "machine");
            foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                // The substring keeps the leading separator and relative path, so
                // stubs/machine/panel/id becomes MACHINE/panel/id.
                string copy = machine + file.Substring(sample.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
        }

        public void Dispose()
        {
            // Tests that type "stop" leave an exited host, and tests that fail before Start leave
            // host null; only a still-running host is killed.
            if (host != null && !host.HasExited)
            {
                host.Kill();
            }
            Directory.Delete(machine, true);
        }

        /// <summary>
        /// Starts the service and returns once OnStart has: the host reads commands only after
        /// OnStart, and answers an unknown one with its usage line.
        /// </summary>
        private void Start()
        {
            // Both paths are quoted so that folders with spaces reach the script as single
            // arguments.
            host = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(Project, "stubs", "run-service") + "\" \"" + machine + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            Type("started?");
            Task<string> answer = host.StandardOutput.ReadLineAsync();
            // Bounds the wait at 60 seconds, so a hung OnStart fails the test instead of blocking
            // it.
            Assert.True(answer.Wait(60000), "OnStart did not return");
            Assert.StartsWith("usage", answer.Result);
        }

        private void Type(string command)
        {
            host.StandardInput.WriteLine(command);
            // Without the flush the command could stay buffered and never reach the host.
            host.StandardInput.Flush();
        }

        private string Read(string path)
        {
            path = Path.Combine(machine, path);
            // A missing file reads as null, so WaitFor keeps polling and a failed assertion shows
            // null.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        /// <summary>
        /// The service's data folder under drive C:, the one folder it makes there.
        /// </summary>
        private string Data(string name)
        {
            // Single throws when the service has made no folder there, or more than one.
            return Path.Combine(Directory.GetDirectories(Path.Combine(machine, "drive", "Users", "Public", "Roaming", "BRIVERIA")).Single(), name);
        }

        /// <summary>
        /// Writes OD_Result.txt in place with one write, which the watcher sees as one Changed
        /// event; the service acts on every second one.
        /// </summary>
        private void WriteSetting(string value)
        {
            // FileMode.Open does not truncate, so only the first byte changes; with the
            // one-character files here the content becomes exactly value[0].
            using (FileStream file = new FileStream(Data("OD_Result.txt"), FileMode.Open, FileAccess.Write))
            {
                file.WriteByte((byte)value[0]);
            }
            Thread.Sleep(1000);
        }

        private string Log()
        {
            // All .log files under eventlog, searched recursively, are joined into one text for
            // Contains checks.
            return string.Concat(Directory.GetFiles(Path.Combine(machine, "eventlog"), "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        private static void WaitFor<T>(T expected, Func<T> actual)
        {
            // Up to 600 polls 100 ms apart, about 60 seconds; the final Assert.Equal reports the
            // last value seen.
            for (int tries = 0; tries < 600 && !expected.Equals(actual()); tries++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(expected, actual());
        }

        [Theory]
        [InlineData("AF0682ED")]
        [InlineData("06AF82ED")]
        public void Start_OnODPanelAt144HzOnAC_TurnsODOnAndNotifiesIcon(string panelID)
        {
            // EDID bytes 8 to 11 hold the panel ID, each pair low byte first.
            string displays = Path.Combine(machine, "displays.txt");
            // For "06AF82ED" this replaces 06AFED82 with AF06ED82; for "AF0682ED" it leaves the
            // sample's bytes unchanged.
            File.WriteAllText(displays, File.ReadAllText(displays).Replace("06AFED82", panelID.Substring(2, 2) + panelID.Substring(0, 2) + "ED82"));
            // Int64 because AF0682ED is 2936439533, beyond Int32's range.
            File.WriteAllText(Path.Combine(machine, "panel", "id"), Convert.ToInt64(panelID, 16).ToString());
            Start();

            Assert.Equal("1", Read(Data("OD_Result.txt")));
            Assert.Equal("1", Read(Data("HWID_Result.txt")));
            Assert.Equal("1", Read(Data("Icon.txt")));
            Assert.Equal("1", Read("panel/od"));
            // NotifyArmouryCrate runs as a child process and may finish after OnStart, so
            // notify.log is polled rather than read once.
            WaitFor("icon 1\n", () => Read("notify.log"));
        }

        [Fact]
        public void UserSetting_ZeroWrittenTwice_TurnsODOff()
        {
            Start();
            WriteSetting("0");
            WriteSetting("0");

            WaitFor("0", () => Read("panel/od"));
        }

        [Fact]
        public void RefreshRate_ChangedTo60Hz_TurnsODOff()
        {
            Start();
            Type("rate 120");
            // The registry stub reads every 200 ms, so typing both rates at once could merge them
            // into one change; waiting for this log line makes sure 120 was handled first.
            WaitFor(true, () => Log().Contains("Registry Change blcok"));
            Type("rate 60");

            WaitFor("0", () => Read("panel/od"));
            WaitFor("0", () => Read(Data("Icon.txt")));
        }

        [Fact]
        public void ACPower_OffThenOn_TurnsODAndIconOffThenOn()
        {
            Start();
            Type("ac offline");
            WaitFor("0", () => Read("panel/od"));
            WaitFor("0", () => Read(Data("Icon.txt")));

            Type("ac online");
            WaitFor("1", () => Read("panel/od"));
            WaitFor("1", () => Read(Data("Icon.txt")));
        }

        [Fact]
        public void SessionChange_AppliesTheSettingOnFile()
        {
            Start();
            // One write is only the first Changed event, so OD stays on until something else
            // applies the file.
            WriteSetting("0");
            Assert.Equal("1", Read("panel/od"));

            Type("session SessionUnlock");
            WaitFor("0", () => Read("panel/od"));
        }

        [Fact]
        public void DeletedDataFile_IsWrittenAgain()
        {
            Start();
            File.Delete(Data("HWID_Result.txt"));

            // The deleted file is recreated by the service, not by the test.
            WaitFor("1", () => Read(Data("HWID_Result.txt")));
        }

        [Fact]
        public void Stop_EndsTheServiceThroughOnStop()
        {
            Start();
            Type("stop");

            Assert.True(host.WaitForExit(60000));
            Assert.Contains("In onStop.", Log());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PanelWithoutOD_OrNoPanelDevice_GivesHWID0AndLeavesOD(bool noPanelDevice)
        {
            if (noPanelDevice)
            {
                Directory.Delete(Path.Combine(machine, "panel"), true);
            }
            else
            {
                File.WriteAllText(Path.Combine(machine, "panel", "od_panel"), "NO");
            }
            Start();
            Type("ac online");
            // Expected false returns at once, so with no panel device this only checks that the
            // line is absent; otherwise it waits for the power event to finish.
            WaitFor(!noPanelDevice, () => Log().Contains("Power_event end"));
            WriteSetting("1");
            WriteSetting("1");
            // Gives the service time to act on the writes before asserting that nothing changed.
            Thread.Sleep(3000);

            Assert.Equal("0", Read(Data("HWID_Result.txt")));
            Assert.False(File.Exists(Path.Combine(machine, "panel", "od")));
        }

        [Theory]
        [InlineData("60 Hz")]
        [InlineData("battery")]
        public void StartAt60HzOrOnBattery_LeavesODAndIconOff(string machineState)
        {
            if (machineState == "battery")
            {
                File.WriteAllText(Path.Combine(machine, "ac"), "Offline");
            }
            else
            {
                string displays = Path.Combine(machine, "displays.txt");
                // ":144:" matches only the panel's refresh-rate field, making both displays 60 Hz.
                File.WriteAllText(displays, File.ReadAllText(displays).Replace(":144:", ":60:"));
            }
            Start();

            Assert.Equal("0", Read("panel/od"));
            Assert.Equal("0", Read(Data("Icon.txt")));
        }
    }
}
