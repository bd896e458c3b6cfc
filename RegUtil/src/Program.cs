/*
 * Registers or removes a plug-in for every installed CAD version found under the LocalMachine
 * ObjectDRX registry key, driven by the "-i" and "-r" flags. Both actions get the version keys
 * from GetAllBricsCADRegKeys and open each one's "Applications" subkey for writing. A version
 * without that subkey is skipped. Registering writes an "Evvolia" subkey that points the loader at
 * TalvoTec.dll in this executable's own folder. Removing deletes that subkey tree.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Win32;

namespace RegUtil
{
    static class Program
    {
        static void Main(string[] args)
        {
            // Flags are found anywhere in args and both may be given; install runs first, so "-i
            // -r" leaves nothing registered, and with neither flag nothing happens.
            if (Array.IndexOf(args, "-i") > -1)
            {
                Console.WriteLine("Installing...");
                RegisterPlugin();
            }

            if (Array.IndexOf(args, "-r") > -1)
            {
                Console.WriteLine("Removing...");
                UnRegisterPlugin();
            }
        }

        private static void RegisterPlugin()
        {
            // GetPluginDirPath keeps its trailing separator, so plain concatenation gives the full
            // path of the DLL beside this executable.
            string pluginPath = GetPluginDirPath() + "TalvoTec.dll";

            foreach (var item in GetAllBricsCADRegKeys())
            {
                // Gives null when this version has no Applications key, and the version is then
                // skipped, as the tests expect for a bare v22 key.
                var applicationsKey = item.OpenSubKey("Applications", RegistryKeyPermissionCheck.ReadWriteSubTree);

                if (applicationsKey != null)
                {
                    // CreateSubKey opens an existing key too, so running "-i" again overwrites the
                    // four values instead of failing.
                    var relSubKey = applicationsKey.CreateSubKey("Evvolia");

                    if (relSubKey != null)
                    {
                        relSubKey.SetValue("Description", "Evvolia Plugin for BricsCAD");
                        // Passing int values stores them as DWORDs, which the tests read back as
                        // type int.
                        relSubKey.SetValue("LoadCtrls", 2);
                        relSubKey.SetValue("Managed", 1);
                        relSubKey.SetValue("Loader", pluginPath);
                    }
                }
            }
        }

        private static void UnRegisterPlugin()
        {
            foreach (var item in GetAllBricsCADRegKeys())
            {
                var applicationsKey = item.OpenSubKey("Applications", RegistryKeyPermissionCheck.ReadWriteSubTree);

                if (applicationsKey != null)
                {
                    // With throwOnMissingSubKey false, removing from a version where nothing is
                    // registered is a no-op instead of an exception.
                    applicationsKey.DeleteSubKeyTree("Evvolia", false);
                }
            }
        }

        private static string GetPluginDirPath()
        {
            // CodeBase is a file URI, and LocalPath turns it back into a path. The substring then
            // keeps everything up to and including the last separator, e.g. "C:\Tools\RegUtil.exe"
            // gives "C:\Tools\".
            var uri = new Uri(Assembly.GetExecutingAssembly().CodeBase);
            string path = uri.LocalPath;
            return path.Substring(0, path.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
        }

        private static List<RegistryKey> GetAllBricsCADRegKeys()
        {
            var resList = new List<RegistryKey>();

            // Opened read-only and null when the key is absent, so the result is then an empty
            // list; write access is asked for later, per child, on the Applications key.
            RegistryKey softwareBricsysObjectDrx = Registry.LocalMachine.OpenSubKey(@"Software\Bricsys\ObjectDRX");

            if (softwareBricsysObjectDrx != null)
            {
                string[] regNames = softwareBricsysObjectDrx.GetSubKeyNames();

                foreach (string item in regNames)
                {
                    RegistryKey versionKey = softwareBricsysObjectDrx.OpenSubKey(item);

                    if (versionKey != null)
                    {
                        resList.Add(versionKey);
                    }
                }
            }

            return resList;
        }
    }
}
