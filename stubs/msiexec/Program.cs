// Stand-in for msiexec.exe, Windows Installer's own program (only on Windows). "/x {PRODUCT-CODE}"
// removes that product's registration, as an uninstall does; other switches such as /passive are ignored.
using Microsoft.Win32;

namespace Msiexec
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int x = System.Array.IndexOf(args, "/x");
            if (x < 0 || x + 1 == args.Length)
            {
                return 1;
            }
            string code = args[x + 1];
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + code, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Installer\Products\" + Pack(code), false);
            return 0;
        }

        // The first three groups each backwards, then each byte of the last two with its digits swapped.
        private static string Pack(string code)
        {
            string[] groups = code.Trim('{', '}').Split('-');
            string packed = "";
            for (int i = 0; i < 3; i++)
            {
                char[] group = groups[i].ToCharArray();
                System.Array.Reverse(group);
                packed += new string(group);
            }
            string bytes = groups[3] + groups[4];
            for (int i = 0; i < bytes.Length; i += 2)
            {
                packed += bytes.Substring(i + 1, 1) + bytes.Substring(i, 1);
            }
            return packed;
        }
    }
}
