/*
 * Declares entry points of the native rtpconv library and runs sox.exe from the application
 * directory as a child process, treating the last space-separated argument as sox's output file.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Linq;
using pbxcommon;

namespace pbxmgr
{
	public class RTPConv
	{      
    /// <summary>
    /// DllImport marshals these strings as ANSI by default; Winapi selects the platform's default
    /// calling convention.
    /// </summary>
    [DllImport("rtpconv", CallingConvention = CallingConvention.Winapi)]
	public static extern int rtpconv(string infile1, string infile2, int ch);

    [DllImport("rtpconv", CallingConvention = CallingConvention.Winapi)]
    public static extern int ConvertG729(string datFile1, string datFile2);

    [DllImport("rtpconv", CallingConvention = CallingConvention.Winapi)]
    public static extern int transg729(string wavFile, string datFile);

    [DllImport("rtpconv", CallingConvention = CallingConvention.Winapi)]
    public static extern int transpcm(string wavFile, string pcmFile);

    [DllImport("rtpconv", CallingConvention = CallingConvention.Winapi)]
    public static extern int setRTPConvDebugLevel(int level);

    /// <summary>
    /// Returns a raw native pointer that callers must convert to a string themselves.
    /// </summary>
    [DllImport("rtpconv", CallingConvention = CallingConvention.Winapi)]
    public static extern IntPtr GetRTPConvVersion();

    /// <summary>
    /// Returns sox's stdout, or an empty string when starting, waiting or reading throws; failures
    /// are logged as warnings.
    /// </summary>
    public static string soxcmd(string cmdpara)
    {
      string retstr = "";

      try
      {
        bool ret = false;
        int count = 0;

        using (Process pro = new Process())
        {
          pro.StartInfo.UseShellExecute = false;
          pro.StartInfo.ErrorDialog = false;
          pro.StartInfo.RedirectStandardOutput = true;
          pro.StartInfo.CreateNoWindow = true;
          pro.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "sox.exe";
          pro.StartInfo.Arguments = cmdpara;
          pro.Start();
          StreamReader soxinfo = pro.StandardOutput;

          string fname = cmdpara.Split(' ').Last();
          // Waits in 5 s steps, at most five times, leaving early when sox exits or the output
          // file appears. If sox is still running, it waits 10 s more and then kills it. For
          // example, if the file appears after 7 s, the loop ends with count 2.
          while (count < 5)
          {
            count++;
            ret = pro.WaitForExit(5000);
            if (ret || File.Exists(fname))
            {
              break;
            }
          }
          App.log.Debug("sox RET({0}) COUNT({1})", ret, count);
          
          if (!ret)
          {
            ret = pro.WaitForExit(10000);
          }

          if (!ret)
          {
            pro.Kill();
          }

          // Reached only after sox has exited or been killed.
          retstr = soxinfo.ReadToEnd();
        }
      }
      catch (Exception ex)
      {
        App.log.Warn("soxcmd {0} fail {1}", cmdpara, ex.Message);
      }

      return retstr;
    }
	}
}
