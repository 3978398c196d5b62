// Stand-in for TurnOD_OnOff.exe, the maker's helper that switches the panel's overdrive through
// the ACPI device. The panel here is the folder panel/ in the working folder: id holds the panel ID
// as a decimal number, od_panel YES or NO, and od the OD state this program sets.
using System;
using System.IO;

namespace TurnOD_OnOff
{
    static class Program
    {
        static void Main()
        {
            string mode = Console.ReadLine();
            if (!Directory.Exists("panel"))
            {
                Console.Write("InitializeATKACPIDevice Fail");
            }
            else if (mode == "0" || mode == "1")
            {
                File.WriteAllText(Path.Combine("panel", "od"), mode);
                Console.Write(mode);
            }
            else if (mode == "2")
            {
                Console.Write(File.ReadAllText(Path.Combine("panel", "id")).Trim());
            }
            else if (mode == "3")
            {
                Console.Write(File.ReadAllText(Path.Combine("panel", "od_panel")).Trim());
            }
        }
    }
}
