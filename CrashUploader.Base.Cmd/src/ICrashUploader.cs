/*
 * Runs the upload and receives info and error log lines from senders.
 */
namespace CrashUploader.Base
{
  public interface ICrashUploader
  {
    void Run();
    void LogInfo(string InfoStr);
    void LogError(string ErrorStr);
  }
}
