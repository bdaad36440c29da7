/*
 * Exposes events for template download completion and download progress, each with its own
 * argument type.
 */
namespace EvmeDex.Server.Engine
{
    using System;

    public interface ITemplateManagerEvents
    {
        event EventHandler<TemplateDownloadedEventArgs> TemplateDownloaded;
        event EventHandler<TemplateDownloadProgressChangedEventArgs> TemplateDownloadProgressChanged;
    }
}
