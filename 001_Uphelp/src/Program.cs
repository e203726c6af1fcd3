/*
 * Copies staged update files from Update/record into the program folder, deletes that folder, then
 * starts pbxstart.exe if it isn't running.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace Uphelp
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "Update/record"))
                {
                    string[] allfile = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + "Update/record");
                    for (int i = 0; i < allfile.Length; i++)
                    {
                        // Files ending in Uphelp.exe stay behind and are removed with the folder
                        // below.
                        if (!allfile[i].EndsWith("Uphelp.exe"))
                        {
                            string fileName = Path.GetFileName(allfile[i]);
                            File.Copy(allfile[i], AppDomain.CurrentDomain.BaseDirectory + fileName, true);
                        }
                    }
                    // The recursive delete also drops subfolders, whose files were never copied
                    // because GetFiles lists only the top level.
                    Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "Update/record", true);
                }
            }
            catch { }
            // This runs even after a failed copy, since the empty catch swallows every error.
            if(Process.GetProcessesByName("pbxstart").Length==0)
            {
                Process.Start(AppDomain.CurrentDomain.BaseDirectory + "\\pbxstart.exe");
            }
        }
    }
}
