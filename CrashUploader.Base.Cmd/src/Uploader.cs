/*
 * Turns one crash report folder into a zip archive, sends it through the injected dump sender and
 * then deletes both the archive and the folder. The constructor derives the executable folder,
 * opens a per-process log file and parses the report date from the folder name; Run then carries
 * out the pipeline. Each step of ProcessFiles returns early on failure, so later steps, including
 * Cleanup, run only after every earlier one succeeds. All logging goes through one static writer
 * guarded by a shared lock.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;
using Ionic.Zip;
using CrashUploader.Base;
using System.Globalization;

namespace CrashUploader.Base.Cmd
{
  public class Uploader : ICrashUploader
  {
    /// <summary>
    /// Used only as a lock object through lock statements, so the Mutex's own wait methods are
    /// never involved.
    /// </summary>
    static Mutex LogMutex = new Mutex();
    static StreamWriter LogFile = null;

    private IDumpSender _dumpSender;
    private ISymbolSender _symbolSender;
    
    public bool commitSymbols { get; set; } = false;
    public string reportFolder { get; set; }
    public string executableFolder { get; set; }
    public string dumpServerPath { get; set; }
    /// <summary>
    /// Stays DateTime.MinValue when the folder name cannot be parsed in the constructor.
    /// </summary>
    public DateTime ReportDate = DateTime.MinValue;
    /// <summary>
    /// A fresh GUID per instance; it makes each zip name unique when the same report folder is
    /// processed again.
    /// </summary>
    public Guid MachineId = Guid.NewGuid();
    
    public Uploader(string TheReportFolder, string TheDumpServer, bool TheAutoReport, bool TheCommitSymbols, ISymbolSender symbolSender, IDumpSender dumpSender)
    {
      // we need this to read code pages 1252 and 1254.
      System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
      
      _symbolSender = symbolSender;
      _dumpSender = dumpSender;
      reportFolder = TheReportFolder;
      dumpServerPath = TheDumpServer;
      commitSymbols = TheCommitSymbols;

      // LogInfo writes only once LogFile is set, which happens further down in this constructor.
      LogInfo("ReportFolder: " + TheReportFolder);
      LogInfo("DumpServer: " + TheDumpServer);
      LogInfo("AutoReport: " + TheAutoReport);
      LogInfo("CommitSymbols: " + TheCommitSymbols);
      LogInfo("WorkingDir = " + Directory.GetCurrentDirectory());

      DirectoryInfo reportInfo = new DirectoryInfo(reportFolder);
      // Two levels up from the report folder: for a report folder A/B/C this gives A.
      executableFolder = reportInfo.Parent.Parent.FullName;
      LogInfo("Executable folder = " + executableFolder);
      
      // The senders are initialized before the log file exists, so anything logged before it is
      // opened below is not written, because LogFile is still null.
      _symbolSender?.Initialize(this);
      _dumpSender.Initialize(this);

      lock (LogMutex)
      {
        string processId = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();

        string logFolder = Path.Combine(executableFolder, "logs");
        Directory.CreateDirectory(logFolder);
      
        string logFilePath = Path.Combine(logFolder, "CrashUploader." + processId + ".txt");
        LogInfo("Uploader log file = " + logFilePath);
        // Opened in append mode, so a log from an earlier run with the same process id is extended
        // rather than replaced.
        LogFile = new StreamWriter(logFilePath, true);
        LogFile.AutoFlush = true;
      }
        
      string FolderName = reportInfo.Name;
      LogInfo("Crash folder name = " + FolderName);
      
      //YYYY-MM-DD_hh.mm.ss.[ReportType].[GUID]
      string[] NameElements = FolderName.Split('_');
      try
      {
        string reportDate = NameElements[0];
        // Takes hh.mm.ss from the start of the second part, so "12.30.45.Crash.X" becomes
        // "12:30:45".
        string reportTime = NameElements[1].Substring(0, 8).Replace('.', ':');
        string reportDateTime = reportDate + " " + reportTime; 
        ReportDate = DateTime.ParseExact(reportDateTime, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
      }catch (Exception e)
      {
        // On failure the constructor still completes, and ReportDate keeps its default.
        ShowError("Cannot parse date time from file name." + e.Message);
      }
    }

    public string GetReportFolder()
    {
      return this.reportFolder;
    }
    public string GetDumpServerPath()
    {
      return this.dumpServerPath;
    }

    public string GetExecutableFolder()
    {
      return this.executableFolder;
    }
    
    public DateTime GetReportDate()
    {
      return this.ReportDate;
    }

    /// <summary>
    /// Only logs the message.
    /// </summary>
    public void ShowError(string ErrorStr)
    {
      LogError(ErrorStr);
    }

    public void LogInfo(string InfoStr)
    {
      lock (LogMutex)
      {
        if (LogFile != null)
        {
          string timeStampedInfoStr = "[" + DateTime.Now.ToString() + "][INFO]: " + InfoStr;
          LogFile.WriteLine(timeStampedInfoStr);
        }
      }
    }

    public void LogError(string ErrorStr)
    {
      lock (LogMutex)
      {
        if (LogFile != null)
        {
          string timeStampedErrorStr = "[" + DateTime.Now.ToString() + "][ERROR]: " + ErrorStr;
          LogFile.WriteLine(timeStampedErrorStr);
        }
      }
    }

    public void Run()
    {
      ProcessFiles();
    }

    /// <summary>
    /// Any step that fails returns at once, so the report folder and any zip already written stay
    /// on disk.
    /// </summary>
    void ProcessFiles()
    {
      if (!Directory.Exists(reportFolder))
      {
        ShowError("Report folder not found.");
        return;
      }

      DirectoryInfo reportInfo = new DirectoryInfo(reportFolder);
      string CrashesFolderPath = reportInfo.Parent.FullName;
      string CrashFolderName = reportInfo.Name;
      string CrashFolderPath = reportInfo.FullName;
      // The zip sits beside the report folder: crashes/Name becomes crashes/Name_<32 hex
      // digits>.zip, using the "N" GUID format.
      string CompressedFilePath = Path.Combine(CrashesFolderPath, CrashFolderName) + "_" + MachineId.ToString("N") + ".zip";
      LogInfo("Output zip name = " + CompressedFilePath);

      if (!Utils.CheckReportSize(reportFolder))
      {
        ShowError("Report folder too big to send.");
        return;
      }
      
      // 2 GiB is 2 * 1024^3 = 2147483648 bytes. This space is checked on the drive that holds the
      // crashes folder, where the archive is written.
      long MinimumDiskSpaceAvailable = 2L * 1024 * 1024 * 1024;
      if (!Utils.IsDiskSpaceAvailable(CrashesFolderPath, MinimumDiskSpaceAvailable))
      {
        ShowError("Dont have enough disk space. Wont be able to compress report.");
        return;
      }

      // When symbols are requested, a failed symbol upload stops the whole pipeline before
      // compression.
      if (commitSymbols && _symbolSender != null)
      {
        if (!_symbolSender.SendSymbols())
        {
          return;
        }
      }
      
      if (!CompressReport(reportFolder, CompressedFilePath))
      {
        return;
      }

      if (_dumpSender != null)
      {
        if (!_dumpSender.SendDump(CompressedFilePath))
        {
          return;
        }
      }
      
      Cleanup(CompressedFilePath, CrashFolderPath);
    }

    bool CompressReport(string reportFolder, string OutZipName)
    {
      LogInfo("Compressing crash files.");
      try
      {
        // A leftover zip with the same name is removed first, so the archive is always built from
        // scratch.
        if (File.Exists(OutZipName))
        {
          File.Delete(OutZipName);
        }
      }
      catch (Exception e)
      {
        ShowError("Cannot delete existing compressed report. Message: " + e.Message);
        return false;
      }

      try
      {
        using (ZipFile zip = new ZipFile())
        {
          // Zip64 is forced for every archive, whatever the size of the report.
          zip.UseZip64WhenSaving = Zip64Option.Always;
          zip.AddDirectory(reportFolder);
          zip.Save(OutZipName);
        }
      }
      catch (Exception e)
      {
        ShowError("Cannot compress report files. Message: " + e.Message);
        return false;
      }

      return true;
    }

    void Cleanup(string CompressedFile, string SourceFolder)
    {
      LogInfo("Cleaning up left overs.");

      try
      {
        Thread.Sleep(5000);
        // If deleting the zip throws, the folder deletion after it is skipped as well.
        File.Delete(CompressedFile);  //make it last long enough for DataRouter to refetch it before cleaning.
        Directory.Delete(SourceFolder, true);
      }
      catch (Exception e)
      {
        ShowError("Cannot cleanup crash report.");
        LogError(e.ToString());
      }
      
      // The log file is closed here, so a later LogInfo or LogError can no longer write to it.
      lock (LogMutex)
      {
        if (LogFile != null)
        {
          LogFile.WriteLine("---------------------------------------------");
          LogFile.Flush();
          LogFile.Close();
          LogFile.Dispose();
        }
      }
    }
  }
}
