// Stand-in for GetMonitorInfo.exe, the maker's helper that lists the displays. It reads
// displays.txt in the working folder, one display a line of nine colon-separated fields (name,
// width, height, bits per pixel, registry subkey, hardware ID, device path, refresh rate, EDID in
// hex), and prints the first seven fields of every display, all joined by ':'.
using System;
using System.IO;
using System.Linq;

namespace GetMonitorInfo
{
    static class Program
    {
        static void Main()
        {
            Console.Write(string.Join(":", File.ReadAllLines("displays.txt").SelectMany(line => line.Split(':').Take(7))));
        }
    }
}
