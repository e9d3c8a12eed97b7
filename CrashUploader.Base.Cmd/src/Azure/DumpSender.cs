/*
 * Uploads a compressed crash report to an Azure Blob Storage container named by the target folder,
 * creating the container first if it is missing. Progress and failures go to the ICrashUploader
 * log. Initialize must be called before SendDump, because both the success path and the error path
 * log through that uploader.
 */
using System;
using System.IO;
using Azure.Storage.Blobs;

namespace CrashUploader.Base.Azure
{
  public class DumpSender : IDumpSender
  {
    private string _connectionString;
    private string _targetFolder;
    private ICrashUploader _uploader;

    public DumpSender(string connectionString, string targetFolder)
    {
      _connectionString = connectionString;
      _targetFolder = targetFolder;
    }

    public void Initialize(ICrashUploader uploader)
    {
      _uploader = uploader;
    }

    public bool SendDump(string compressedFile)
    {
      try
      {
        BlobContainerClient container = new BlobContainerClient(_connectionString, _targetFolder);
        container.CreateIfNotExists();
        BlobClient blob = container.GetBlobClient(Path.GetFileName(compressedFile));
        _uploader.LogInfo("Uploading " + compressedFile + " to " + blob.Uri);
        // Overwrites any blob with the same name; any exception is logged and turned into a false
        // result.
        blob.Upload(compressedFile, true);
        _uploader.LogInfo("Upload done.");
        return true;
      }
      catch (Exception e)
      {
        _uploader.LogError("Cannot upload crash report. Message: " + e.Message);
        return false;
      }
    }
  }
}
