// Stand-in for RegistryUtils.RegistryMonitor, an outside class that watches a registry key through
// Windows' change notification. Mono's registry has no change notification, so this one reads the
// key and all its subkeys at a short interval and raises RegChanged once for each reading that
// differs from the last.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace RegistryUtils
{
    public class RegistryMonitor
    {
        private readonly RegistryKey registryKey;
        private volatile bool watching;

        public event EventHandler RegChanged;
        public event ErrorEventHandler Error;

        public RegistryMonitor(RegistryKey registryKey)
        {
            this.registryKey = registryKey;
        }

        public void Start()
        {
            watching = true;
            new Thread(Watch) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            watching = false;
        }

        private void Watch()
        {
            try
            {
                string lastReading = Read(registryKey);
                while (watching)
                {
                    Thread.Sleep(200);
                    string reading = Read(registryKey);
                    if (reading != lastReading && watching)
                    {
                        RegChanged?.Invoke(this, EventArgs.Empty);
                    }
                    lastReading = reading;
                }
            }
            catch (Exception exception)
            {
                Error?.Invoke(this, new ErrorEventArgs(exception));
            }
        }

        /// <summary>
        /// The values of the key and of all its subkeys, as one text.
        /// </summary>
        private static string Read(RegistryKey key)
        {
            StringBuilder reading = new StringBuilder();
            foreach (string name in key.GetValueNames())
            {
                object value = key.GetValue(name);
                reading.Append(name).Append('=').Append(value is Array array ? string.Join(",", array.Cast<object>()) : value).Append('\n');
            }
            foreach (string name in key.GetSubKeyNames())
            {
                using (RegistryKey subKey = key.OpenSubKey(name))
                {
                    reading.Append('[').Append(name).Append("]\n").Append(Read(subKey));
                }
            }
            return reading.ToString();
        }
    }
}
