namespace CrashUploader.Base
{
  public interface IDumpSender
  {
    void Initialize(ICrashUploader uploader);
    // False means the upload failed, so the zip and the report folder stay.
    bool SendDump(string compressedFile);
  }
}
