/*
 * Initialize hands over the uploader; SendSymbols then reports its result as a bool.
 */
namespace CrashUploader.Base
{
  public interface ISymbolSender
  {
    void Initialize(ICrashUploader uploader);
    bool SendSymbols();
  }
}
