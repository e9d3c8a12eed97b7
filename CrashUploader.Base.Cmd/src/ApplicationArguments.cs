/*
 * Command-line options read by the CommandLine parser; only ReportFolder is required, and the
 * others stay null or false when omitted.
 */
using CommandLine;

namespace CrashUploader.Base
{
  public class ApplicationArguments
  {
    [Option("ReportFolder", Required = true)]
    public string ReportFolder { get; set; }

    [Option("DumpServer")]
    public string DumpServer { get; set; }

    [Option("AutoReport")]
    public bool AutoReport { get; set; }

    [Option("CommitSymbols")]
    public bool CommitSymbols { get; set; }
  }
}
