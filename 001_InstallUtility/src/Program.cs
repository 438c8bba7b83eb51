/*
 * Command-line tool that writes a string value under HKEY_LOCAL_MACHINE, in either the 32-bit or
 * the 64-bit registry view. Main dispatches on the lowercased first argument; success exits 0,
 * while an unknown command, missing arguments or any exception prints usage and exits -1.
 */
using Microsoft.Win32;
using System;

namespace InstallUtility
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
                return ShowHelp();

            string command = args[0].ToLowerInvariant();

            switch (command)
            {
                case "-addhklmregistryvalue":
                    try
                    {   AddRegValue(RegistryHive.LocalMachine, args[1], args[2], args[3], args[4] == "64");
                    }
                    catch (Exception ex)
                    {   Console.WriteLine(ex.ToString());
                        return ShowHelp();
                    }
                    break;
                default:
                    return ShowHelp();
            }

            return 0;
        }

        static int ShowHelp()
        {
            Console.WriteLine();
            Console.WriteLine("-AddHKLMRegistryValue <RegKey> <RegValueName> <Value> <32|64>     -- Add HKLM registry value");
            Console.WriteLine();

            return -1;
        }

        static void AddRegValue(RegistryHive regHive, string key, string valueName, string value, bool x64)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(regHive, x64 ? RegistryView.Registry64 : RegistryView.Registry32))
            using (RegistryKey regKey = baseKey.CreateSubKey(key))
            {
                if (regKey != null)
                    regKey.SetValue(valueName, value);
            }
        }
    }
}
