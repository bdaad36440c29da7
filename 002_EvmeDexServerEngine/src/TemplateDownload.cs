/*
 * Holds two read-only event payloads for template downloads: one reporting a finished template,
 * the other reporting byte progress. Both carry how many downloads are still in progress.
 */
namespace EvmeDex.Server.Engine
{
    /// <summary>
    /// Names the template and assembly that finished downloading, along with the number of
    /// downloads still running, all fixed at construction.
    /// </summary>
    public class TemplateDownloadedEventArgs : System.EventArgs
    {
        string _templateName;
        string _assemblyName;
        int _downloadsInProgress;

        public TemplateDownloadedEventArgs(
            string templateName,
            string assemblyName,
            int downloadsInProgress)
            : base()
        {
            _templateName = templateName;
            _assemblyName = assemblyName;
            _downloadsInProgress = downloadsInProgress;
        }

        public string TemplateName { get { return _templateName; } }
        public string AssemblyName { get { return _assemblyName; } }
        public int DownloadsInProgress { get { return _downloadsInProgress; } }
    }

    /// <summary>
    /// Byte counts and a percentage, stored exactly as passed in; no value is computed from the
    /// others here.
    /// </summary>
    public class TemplateDownloadProgressChangedEventArgs : System.EventArgs
    {
        int _bytesReceived;
        int _totalBytesToReceive;
        int _progressPercentage;
        int _downloadsInProgress;

        public TemplateDownloadProgressChangedEventArgs(
            int bytesReceived,
            int totalBytesToReceive,
            int progressPercentage,
            int downloadsInProgress)
            : base()
        {
            _bytesReceived = bytesReceived;
            _totalBytesToReceive = totalBytesToReceive;
            _progressPercentage = progressPercentage;
            _downloadsInProgress = downloadsInProgress;
        }

        public int BytesReceived { get { return _bytesReceived; } }
        public int TotalBytesToReceive { get { return _totalBytesToReceive; } }
        public int ProgressPercentage { get { return _progressPercentage; } }
        public int DownloadsInProgress { get { return _downloadsInProgress; } }
    }
}
