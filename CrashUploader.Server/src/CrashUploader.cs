/*
 * Uploads crash reports: Main echoes its raw arguments, parses them, and builds a dump sender
 * aimed at a storage folder. It then passes the parsed report folder, dump server and reporting
 * flags, together with both senders, to an uploader whose Run does the work.
 */
using CrashUploader.Base;
using CrashUploader.Base.Azure;
using CrashUploader.Base.Cmd;
using System;

namespace CrashUploader.Server
{
    static class CrashUploader
    {
        public const string AzureConnectionString =
            @"BlobEndpoint=https://crashdumps.blob.example/;QueueEndpoint=https://crashdumps.queue.example/;FileEndpoint=https://crashdumps.file.example/;TableEndpoint=https://crashdumps.table.example/;SharedAccessSignature=<shared-access-signature>";
            
        public const string AzureTargetFolder = "serverdumps";

        static void Main(string[] args)
        {
            // Printing before parsing means the arguments still show up if ParseOptions throws.
            Console.WriteLine("CrashUploader Args: {0}", string.Join(" ", args));
            ApplicationArguments arguments = Utils.ParseOptions(args);
            // No symbol sender is built, so the uploader receives null here.
            ISymbolSender symbolSender = null;
            // Dumps go to the folder from the constant above, in the storage account that
            // AZURE_STORAGE_CONNECTION_STRING names, else in the fixed one above.
            string connectionString = Environment.GetEnvironmentVariable("AZURE_STORAGE_CONNECTION_STRING") ?? AzureConnectionString;
            IDumpSender dumpSender = new DumpSender(connectionString, AzureTargetFolder);
            ICrashUploader uploader = new Uploader(arguments.ReportFolder, arguments.DumpServer, arguments.AutoReport, arguments.CommitSymbols, symbolSender, dumpSender);
            uploader.Run();
        }
    }
}
