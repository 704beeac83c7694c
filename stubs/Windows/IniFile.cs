// Replacement for the Ini.IniFile helper that Config uses: reads a value from a Windows .ini file
// through GetPrivateProfileString (kernel32, here libkernel32.so built from kernel32.c).
using System.Runtime.InteropServices;
using System.Text;

namespace Ini
{
    public class IniFile
    {
        private readonly string path;

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public IniFile(string path)
        {
            this.path = path;
        }

        public string IniReadValue(string section, string key)
        {
            var value = new StringBuilder(255);
            GetPrivateProfileString(section, key, "", value, 255, path);
            return value.ToString();
        }
    }
}
