/*
 * Integration tests that start the built uploader as a separate dotnet process in a temporary
 * working folder, then check its exit code, its log file and blob storage. Each test builds report
 * folders under Crashes with MakeReport. Run launches the program and reads the log file named
 * after the process id. Dispose deletes the whole temporary tree. The success test reads the
 * container with AZURE_STORAGE_CONNECTION_STRING from its own environment, which the child process
 * inherits when Run gets null. The failure test points the program at a local port with no
 * listener.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using CrashUploader.Base;
using CrashUploader.Base.Azure;
using CrashUploader.Base.Cmd;
using Ionic.Zip;
using Xunit;

public class UploaderTests : IDisposable
{
  /// <summary>
  /// The date test expects the leading part of this name to be parsed as the report date.
  /// </summary>
  const string ReportName = "2026-12-13_10.20.30.Crash.0123456789abcdef0123456789abcdef";
  readonly string _base = Directory.CreateTempSubdirectory().FullName;

  public void Dispose()
  {
    Directory.Delete(_base, true);
  }

  string MakeReport(string name)
  {
    string folder = Path.Combine(_base, "Crashes", name);
    Directory.CreateDirectory(Path.Combine(folder, "sub"));
    File.WriteAllText(Path.Combine(folder, "a.txt"), "first");
    File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "second");
    return folder;
  }

  // Starts the built program in its own process, as each run needs, and returns its exit code and log.
  (int, string) Run(string connectionString, params string[] args)
  {
    ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = _base };
    start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CrashUploader.Server.dll"));
    args.ToList().ForEach(start.ArgumentList.Add);
    if (connectionString != null)
    {
      start.Environment["AZURE_STORAGE_CONNECTION_STRING"] = connectionString;
    }
    using Process process = Process.Start(start);
    // Waits at most 120000 ms, two minutes, so a hung program fails the test instead of blocking
    // it.
    Assert.True(process.WaitForExit(120000));
    string log = Path.Combine(_base, "logs", "CrashUploader." + process.Id + ".txt");
    return (process.ExitCode, File.Exists(log) ? File.ReadAllText(log) : "");
  }

  [Fact]
  public void UploadsTheZippedReportAndCleansUp()
  {
    string folder = MakeReport(ReportName);
    (int code, string log) = Run(null, "--ReportFolder", folder);

    Assert.Equal(0, code);
    Assert.DoesNotContain("[ERROR]", log);
    Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_base, "Crashes")));
    BlobContainerClient container = new BlobContainerClient(Environment.GetEnvironmentVariable("AZURE_STORAGE_CONNECTION_STRING"), "serverdumps");
    // The blob name is taken from the log: the report name, an underscore, 32 hex digits and .zip,
    // so the test needs no advance knowledge of the suffix.
    string blobName = Regex.Match(log, Regex.Escape(ReportName) + "_[0-9a-f]{32}\\.zip").Value;
    Assert.Single(container.GetBlobs(new GetBlobsOptions { Prefix = ReportName }), blob => blob.Name == blobName);
    using ZipFile zip = ZipFile.Read(container.GetBlobClient(blobName).OpenRead());
    // Directory entries are filtered out and names sorted, so only the two files written by
    // MakeReport must match, with forward-slash paths.
    Assert.Equal(new[] { "a.txt", "sub/b.txt" }, zip.Entries.Where(entry => !entry.IsDirectory).Select(entry => entry.FileName).OrderBy(name => name));
    using StreamReader reader = new StreamReader(zip["sub/b.txt"].OpenReader());
    Assert.Equal("second", reader.ReadToEnd());
  }

  [Fact]
  public void StopsOnBadArgumentsMissingFolderBigReportAndFailedUpload()
  {
    Assert.NotEqual(0, Run(null).Item1);

    Assert.Contains("[ERROR]: Report folder not found.", Run(null, "--ReportFolder", Path.Combine(_base, "Crashes", ReportName)).Item2);

    string big = MakeReport("2026-12-13_10.20.31.Crash.big");
    using (FileStream dump = File.Create(Path.Combine(big, "big.dmp")))
    {
      // SetLength makes the file one byte past Utils.MaxReportSize without writing any data; the
      // two text files push the folder total even higher.
      dump.SetLength(Utils.MaxReportSize + 1);
    }
    Assert.Contains("[ERROR]: Report folder too big to send.", Run(null, "--ReportFolder", big).Item2);
    // The oversized report must be left in place rather than deleted.
    Assert.Equal(new[] { big }, Directory.GetFileSystemEntries(Path.Combine(_base, "Crashes")));
    Directory.Delete(big, true);

    TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    // Binding to port 0 picks a free port. The listener is stopped right away, so nothing listens
    // when the upload aims there.
    int port = ((IPEndPoint)listener.LocalEndpoint).Port;
    listener.Stop();
    string failing = MakeReport("2026-12-13_10.20.32.Crash.failing");
    string log = Run("BlobEndpoint=http://127.0.0.1:" + port + "/devstoreaccount1;SharedAccessSignature=sv=2020-08-04&sig=x", "--ReportFolder", failing).Item2;
    Assert.Contains("[ERROR]: Cannot upload crash report.", log);
    Assert.True(Directory.Exists(failing));
    // After a failed upload, one zip stays in Crashes next to the kept report folder, as
    // IDumpSender's false result describes.
    Assert.Single(Directory.GetFiles(Path.Combine(_base, "Crashes"), "*.zip"));
  }

  [Fact]
  public void ReadsTheReportDateFromTheFolderName()
  {
    // This test never creates the report folder; its name is passed to the constructor.
    Uploader uploader = new Uploader(Path.Combine(_base, "Crashes", ReportName), null, false, false, null, new DumpSender("UseDevelopmentStorage=true", "serverdumps"));
    Assert.Equal(new DateTime(2026, 12, 13, 10, 20, 30), uploader.GetReportDate());
  }
}
