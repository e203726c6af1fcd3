/*
 * Runs the external fspClientDemo.exe next to the application and watches its output. The
 * constructor builds the command line, optionally prefixing -fallback. Run then starts the process
 * and blocks, checking once a second until the Exited handler clears running or 900 seconds pass
 * with no output, when it kills the process. The output handlers run on pool threads. They parse
 * progress lines into percent and speed for an attached device, and they collect dir and file
 * names between [start] and [end] lines. Static helpers hand out local ports from a wrapping range
 * and run one-shot commands with a timeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using pbxcommon;

namespace pbxmgr
{
  public class FSPDown
  {
    Process pro;
    int proID;
    /// <summary>
    /// Set true by Run and cleared by fspExited; Run's polling loop ends when it is false.
    /// </summary>
    bool running;
    /// <summary>
    /// Counts stdout and stderr lines; Run compares it each second to tell whether the process is
    /// still producing output.
    /// </summary>
    int runCount;

    string cmdParams;
    string downDir;
    /// <summary>
    /// Set to 0 when the percent text does not parse, because int.TryParse always writes its out
    /// value.
    /// </summary>
    int finishPercent;
    string downSpeed;

    /// <summary>
    /// True between the [start] and [end] lines; only then are lines read as listing entries.
    /// </summary>
    bool dirList;
    public List<string> dirs;
    public List<string> files;
    /// <summary>
    /// Set when the start fails, when a line contains Failed, or when the hang check kills the
    /// process; Run clears it after a successful start.
    /// </summary>
    public bool downError;

    /// <summary>
    /// Left null by the constructor; progress is pushed only to a DLINK_DWS1008 device.
    /// </summary>
    public Device device;

    /// <summary>
    /// Runs one command to completion on the calling thread, then logs the collected listing.
    /// </summary>
    public static void RunFSP(string args)
    {
      FSPDown downer = new FSPDown(args);
      downer.Run();
      downer.ShowDirs();
    }

	  /// <summary>
	  /// Returns the current App.p2pPort and advances it, wrapping so ports stay in [P2pStartPort,
	  /// P2pStartPort + P2pPortNum). With start 5000 and num 3, successive calls return 5000, 5001,
	  /// 5002, 5000.
	  /// </summary>
	  public static int NextP2PLocalPort()
	  {
		  int port = App.p2pPort;
		  if (App.p2pPort + 1 >= (App.P2pStartPort + App.P2pPortNum))
		  {
			  App.p2pPort = App.P2pStartPort;
			  return port;
		  }

		  App.p2pPort++;
      return port;
	  }

    public FSPDown(string args)
    {
      running = false;
      dirList = false;
      downError = false;
      dirs = new List<string>();
      files = new List<string>();

      // -fallback goes before the caller's arguments.
      if (App.fspFallback)
      {
        cmdParams = " -fallback " + args;
      }
      else
      {
        cmdParams = args;
      }

      pro = new Process();
      pro.StartInfo.UseShellExecute = false;
      pro.StartInfo.ErrorDialog = false;
      pro.StartInfo.RedirectStandardInput = true;
      pro.StartInfo.RedirectStandardOutput = true;
      pro.StartInfo.RedirectStandardError = true;
      pro.StartInfo.CreateNoWindow = true;
      pro.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "fspClientDemo.exe";
      pro.StartInfo.Arguments = cmdParams;
      // Needed for Exited to fire, and Exited is what ends Run's loop.
      pro.EnableRaisingEvents = true;
      pro.Exited += new EventHandler(fspExited);
      pro.OutputDataReceived += new DataReceivedEventHandler(fspOutput);
      pro.ErrorDataReceived += new DataReceivedEventHandler(fspErrorOutput);

      // Reads cmdParams, so it must come after cmdParams is set.
      GetDownDir();

      device = null;
    }
    
    public void Run()
    {
      int tmpProId = 0;
      Run(ref tmpProId);
    }

    /// <summary>
    /// Blocks until the process exits or is killed; pid gets the process id only after a successful
    /// start and stays unchanged when the start fails.
    /// </summary>
    public void Run(ref int pid)
    {
      int lastRunCount = 0;
      int nocontentCount = 0;
      runCount = 0;
      running = true;
      try
      {
        pro.Start();
      }
      catch (Exception ex)
      {
        App.log.Debug("fsp process fspClientDemo.exe {0} start fail, {1}", cmdParams, ex.Message);
        downError = true;
        pro.Close();
        return;
      }

      App.log.Debug("fsp process {0} fspClientDemo.exe {1} start", pro.Id, cmdParams); 
      downError = false;
      proID = pro.Id;
      // Starts the asynchronous reads that feed fspOutput and fspErrorOutput; this is only allowed
      // after Start.
      pro.BeginOutputReadLine();
      pro.BeginErrorReadLine();
      pid = proID;

      while (running)
      {
        Thread.Sleep(1000);
        // runCount is changed on the handler threads; any change since the last second resets the
        // silence counter, so nocontentCount counts seconds without output.
        if (lastRunCount != runCount)
        {
          lastRunCount = runCount;
          nocontentCount = 0;
        }
        else
        {
          nocontentCount++;
        }
        if (nocontentCount > 900)
        {//超过15分钟没有输出
          App.log.Debug("fsp process {0} fspClientDemo.exe {1} hanup, kill force", proID, cmdParams);
          // Kill also raises Exited, but the break leaves the loop without waiting for it.
          pro.Kill();
          downError = true;
          break;
        }
      }

      // Waits for the output handlers to read the last lines before the process is closed.
      pro.WaitForExit();
      pro.Close();
    }

    /// <summary>
    /// Kills the running fspClientDemo process, which ends Run.
    /// </summary>
    public void Stop()
    {
      // Kill throws if no process is running or it has already exited; that case is only logged.
      try
      {
        pro.Kill();
      }
      catch (Exception ex)
      {
        App.log.Debug("fsp process {0} stop fail {1}", proID, ex.Message);
      }
    }

    /// <summary>
    /// Logs dirs and files as space-joined lists, each with a trailing space.
    /// </summary>
    public void ShowDirs()
    {
      string line = "";
      foreach (string dir in dirs)
      {
        line = line + dir + " ";
      }
      App.log.Debug("get dir {0}", line);
      line = "";
      foreach (string file in files)
      {
        line = line + file + " ";
      }
      App.log.Debug("get file {0}", line);
    }

    /// <summary>
    /// Takes the token after -g and keeps only its last path segment, e.g. "-g /music/2015/" gives
    /// "2015". downDir stays null when -g is absent or is the last token.
    /// </summary>
    void GetDownDir()
    {
      bool findArg = false;
      if (String.IsNullOrEmpty(cmdParams))
      {
        return;
      }
      // A null separator splits on whitespace, so a path containing spaces is cut at the first
      // space.
      string[] args = cmdParams.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
      foreach (string arg in args)
      {
        if (findArg)
        {
          downDir = arg;
          break;
        }
        if (arg == "-g")
        {
          findArg = true;
        }
      }

      if (String.IsNullOrEmpty(downDir))
      {
        return;
      }
      string[] dirs = downDir.Split(new char[]{'/', '\\'}, StringSplitOptions.RemoveEmptyEntries);
      downDir = dirs.Length > 0 ? dirs.Last() : downDir;
    }

    /// <summary>
    /// Writes the last percent and speed to the device, sets the status to "dir-speed" and stamps
    /// watchUpdate.
    /// </summary>
    void UpdateDevice()
    {
      if (device == null || device.dectype != (int)DeviceType.DLINK_DWS1008)
      {
        return;
      }

      device.Downpercent = finishPercent;
      device.Status = String.Format("{0}-{1}", downDir, downSpeed);
      device.watchUpdate = DateTime.Now;
    }

    void fspOutput(object sender, DataReceivedEventArgs e)
    {
      // Null Data marks the end of the stream and is not counted as activity.
      if (e.Data == null)
      {
        return;
      }

      runCount++;
      
      // For a line like "x,y(42%),speed-1MB/s", downSpeed becomes "1MB/s" and finishPercent 42.
      if (e.Data.Contains(",speed-"))
      {
        string[] words = e.Data.Split(',');
        if (words.Length >= 3)
        {
          downSpeed = words[2].Split('-')[1];
          if (words[1].Contains("("))
          {
            int.TryParse(words[1].Split('(')[1].Split('%')[0], out finishPercent);
          }
        }
        
        // The device status text needs the download dir name, so there is no update without it.
        if (!String.IsNullOrEmpty(downDir))
        {
          UpdateDevice();
        }
      }
      else if (e.Data.Contains("Failed"))
      {
        downSpeed = "0 KB/s";
        App.log.Debug("fsp process {0} {1}", proID, e.Data);
        downError = true;
      }
      else
      {
        if (e.Data == "[start]")
        {
          dirList = true;
          return;
        }
        if (e.Data == "[end]")
        {
          dirList = false;
          // Only directory names are sorted when the listing ends; files keep their output order.
          if (dirs.Count > 0)
          {
            dirs.Sort();
          }
          return;
        }
        if (dirList)
        {
          //dir   2015-07-23 12:00:53  d   _all_yearmon_201507
          //file   2015-07-23 11:59:58  r       1295 Europe-I.lrc
          string[] info = e.Data.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
          // Only lines of exactly five whitespace-separated fields are taken, with the fifth field
          // as the name.
          if (info.Length == 5)
          {
            if (e.Data.StartsWith("dir"))
            {
              dirs.Add(info[4]);
            }
            else if (e.Data.StartsWith("file"))
            {
              files.Add(info[4]);
            }
          }
        }
      }
    }

    /// <summary>
    /// Stderr lines only count as activity and are logged.
    /// </summary>
    void fspErrorOutput(object sender, DataReceivedEventArgs e)
    {
      if (e.Data != null)
      {
        runCount++;
        App.log.Debug("fsp process {0} error out {1}", proID, e.Data);
      }
    }

    void fspExited(object sender, EventArgs e)
    {
      App.log.Debug("fsp process {0} fspClientDemo.exe {1} exit", proID, cmdParams);
      // Clearing running lets Run leave its loop and reach WaitForExit.
      running = false;
    }

    /// <summary>
    /// Puts the file to server ("ip:port") under name; returns fspClientDemo's output.
    /// </summary>
    public static string fspput(string server, string file, string name)
    {
      // Each put takes the next local port from NextP2PLocalPort.
      return fspcmd(string.Format("-ip {0} -port {1} -put \"{2}\" -s {3}", server, NextP2PLocalPort(), file, name));
    }

    /// <summary>
    /// Runs fspClientDemo.exe once and returns its whole stdout, or an empty string when starting
    /// or reading throws; blocks for up to 160 s.
    /// </summary>
    public static string fspcmd(string cmdpara)
    {
      string retstr = "";

      try
      {
        bool ret = false;

        using (Process pro = new Process())
        {
          pro.StartInfo.UseShellExecute = false;
          pro.StartInfo.ErrorDialog = false;
          pro.StartInfo.RedirectStandardOutput = true;
          pro.StartInfo.CreateNoWindow = true;
          pro.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "fspClientDemo.exe";
          pro.StartInfo.Arguments = cmdpara;
          pro.Start();
          StreamReader fspinfo = pro.StandardOutput;
          System.Threading.Tasks.Task<string> output = fspinfo.ReadToEndAsync();

          // Waits up to 60 s and then another 100 s before killing. The output is read meanwhile,
          // so a long output does not block the process.
          ret = pro.WaitForExit(60000);

          if (!ret)
          {
            ret = pro.WaitForExit(100000);
          }

          if (!ret)
          {
            pro.Kill();
          }

          // Blocks until the read task reaches the end of stdout.
          retstr = output.Result;

          pro.Close();
        }

        App.log.Debug("fspcmd {0}\n{1}", cmdpara, retstr);
      }
      catch (Exception ex)
      {
        App.log.Debug("fspcmd {0} fail {1}", cmdpara, ex.Message);
      }


      return retstr;
    }
  }
}
