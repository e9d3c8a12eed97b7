using System;
using System.IO;
using System.Linq;
using CommandLine;

namespace CrashUploader.Base
{
  public static class Utils
  {
    /// <summary>
    /// The largest report that is sent: the 2 GiB of free space that compressing it asks for.
    /// </summary>
    public const long MaxReportSize = 2L * 1024 * 1024 * 1024;

    public static ApplicationArguments ParseOptions(string[] args)
    {
      // The default parser prints its errors and the usage text itself.
      ParserResult<ApplicationArguments> result = Parser.Default.ParseArguments<ApplicationArguments>(args);
      if (result.Tag == ParserResultType.NotParsed)
      {
        Environment.Exit(1);
      }
      return result.Value;
    }

    public static bool CheckReportSize(string folder)
    {
      long size = new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
      return size <= MaxReportSize;
    }

    public static bool IsDiskSpaceAvailable(string folder, long bytes)
    {
      return new DriveInfo(folder).AvailableFreeSpace >= bytes;
    }
  }
}
