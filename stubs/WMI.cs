// Stand-in for the maker's SMKCOM.WMI, which reads Windows WMI: this machine has no WMI.
// Load() takes the hwid from the machine's name; getHardwareElement("sharedFolder") makes
// C:/Telemetry/InformesPDF and links the names C:\Telemetry and C:\Telemetry\InformesPDF,
// as Program writes them, to those folders, so every Mono call reaches the same files.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SMKCOM
{
    public class WMI
    {
        public string hwid;

        [DllImport("libc")]
        private static extern int symlink(string target, string linkpath);

        public void Load()
        {
            hwid = Environment.MachineName;
        }

        public string getHardwareElement(string element)
        {
            if (element != "sharedFolder")
            {
                throw new NotSupportedException("WMI no está disponible en esta máquina: " + element);
            }

            Directory.CreateDirectory("C:/Telemetry/InformesPDF");
            string made = "C:/Telemetry/InformesPDF";
            if (symlink("C:/Telemetry", @"C:\Telemetry") == 0)
            {
                made += @", C:\Telemetry";
            }
            if (symlink("C:/Telemetry/InformesPDF", @"C:\Telemetry\InformesPDF") == 0)
            {
                made += @", C:\Telemetry\InformesPDF";
            }
            return "Carpeta compartida preparada: " + made;
        }
    }
}
