// Stand-in for NotifyArmouryCrate.exe, which tells the companion app that Icon.txt changed. It
// reads Icon.txt from the service's data folder under C:\Users\Public\Roaming\BRIVERIA (drive C:
// is stubs/cdrive.c) and appends "icon VALUE" to notify.log in the working folder.
using System.IO;
using System.Linq;

namespace NotifyArmouryCrate
{
    static class Program
    {
        static void Main()
        {
            string icon = Directory.GetFiles(@"C:\Users\Public\Roaming\BRIVERIA", "Icon.txt", SearchOption.AllDirectories).First();
            File.AppendAllText("notify.log", "icon " + File.ReadAllText(icon) + "\n");
        }
    }
}
