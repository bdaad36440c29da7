/*
 * Keeps compiled templates by name. Each template is loaded either from a type Type.GetType can
 * already resolve, or by downloading its assembly through at most four WebClient instances at
 * once. GetTemplate returns true at once for a known or locally resolvable template. Otherwise it
 * queues a download, returns false, and the template arrives later through TemplateDownloaded.
 * Each finished or failed download leaves the queue and starts the next waiting entry.
 * Notifications raised while no handler is attached are held and replayed.
 */
using System;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Browser;
using System.Runtime.Serialization.Json;
using System.Windows.Threading;

namespace EvmeDex.Server.Engine
{
    public class TemplateManager : ITemplateManagerEvents
    {
        /// <summary>
        /// Caps the number of WebClient instances, and so the number of downloads running at once.
        /// </summary>
        private const int ConcurrentDownloads = 4;

        private IRuntime _runtime;
        private string _templateDownloadPath;
        /// <summary>
        /// Loaded templates, keyed by template name.
        /// </summary>
        private Dictionary<string, Template> _templateDict;
        /// <summary>
        /// Pending and in-flight downloads, keyed by template name. Entries whose Progress.started
        /// is false are waiting for a free client.
        /// </summary>
        private Dictionary<string, TemplateDownloadInfo> _downloadQueue;
        private List<TemplateDownloadedEventArgs> _downloadNotificationQueue;
        /// <summary>
        /// Byte sizes of finished downloads, used to estimate overall progress.
        /// </summary>
        private List<DownloadProgress> _completedDownloads;
        private WebClient[] _webClients = new WebClient[ConcurrentDownloads];
        /// <summary>
        /// Set whenever a download is queued or a template is resolved through GetTemplate. It is
        /// cleared by ResetNew and at the end of the root-template constructor.
        /// </summary>
        private bool _hasNew;
        private event EventHandler<TemplateDownloadedEventArgs> _templateDownloaded;      // Internal only event.
        public event EventHandler<TemplateDownloadedEventArgs> TemplateDownloaded        // Public only event.
        {
            // Notifications are queued only while no handler is attached, so the replay below
            // reaches just the handler being added.
            add 
            {
                _templateDownloaded += value;

                // Flush any outstanding notifications.
                foreach (TemplateDownloadedEventArgs notification in this._downloadNotificationQueue)
                {
                    _templateDownloaded(this, notification);
                }

                this._downloadNotificationQueue.Clear();
            }
            remove { _templateDownloaded -= value; }
        }

        public event EventHandler<TemplateDownloadProgressChangedEventArgs> TemplateDownloadProgressChanged;

        #region Struct: DownloadProgress
        /// <summary>
        /// Byte progress of one download. Completed entries build overall progress through the +
        /// operator and the percentage conversions.
        /// </summary>
        private struct DownloadProgress
        {
            public bool started;
            public int total;
            public int received;

            public static readonly DownloadProgress Zero = new DownloadProgress(0, 0, false);

            /// <summary>
            /// Used for a finished download: everything has been received.
            /// </summary>
            public DownloadProgress(int total)
                : this(total, total, true)
            {
            }

            public DownloadProgress(int total, int complete)
                : this(total, complete, true)
            {
            }

            public DownloadProgress(int total, int complete, bool started)
            {
                this.started = started;
                // A total of zero or less (an unknown size) is replaced by the received count.
                // Example: (-1, 300) gives total 300, received 300, so it reads 100%.
                this.total = total > 0 ? total : complete;
                this.received = complete;
            }

            public static DownloadProgress operator +(DownloadProgress leftOperand, DownloadProgress rightOperand)
            {
                // The sum is always marked as started, whatever the operands' flags.
                return new DownloadProgress(leftOperand.total + rightOperand.total, leftOperand.received + rightOperand.received);
            }

            public static explicit operator int(DownloadProgress v)
            {
                // Integer percentage that truncates. Example: 150 received of 600 total gives 25.
                // A zero total gives 0.
                return v.total == 0 ? 0 : v.received * 100 / v.total;
            }

            public static explicit operator float(DownloadProgress v)
            {
                return v.total == 0 ? 0.0f : (float)(v.received * 100f / v.total);
            }
        }
        #endregion

        #region Class: TemplateInfo
        private class TemplateInfo
        {
            private string _templateName;
            private string _assemblyName;

            public string TemplateName { get { return _templateName; } }
            public string AssemblyName { get { return _assemblyName; } }

            public TemplateInfo(string templateName, string assemblyName)
            {
                _templateName = templateName;
                _assemblyName = assemblyName;
            }
        }
        #endregion

        #region Class: TemplateDownloadInfo
        private class TemplateDownloadInfo
        {
            public TemplateInfo Template;
            public DownloadProgress Progress;
        }
        #endregion

        #region Constructors
        public TemplateManager(IRuntime runtime, string templateDownloadPath)
        {
            _runtime = runtime;
            _templateDownloadPath = templateDownloadPath;

            _templateDict = new Dictionary<string, Template>();
            _downloadQueue = new Dictionary<string, TemplateDownloadInfo>();
            _downloadNotificationQueue = new List<TemplateDownloadedEventArgs>();
            _completedDownloads = new List<DownloadProgress>();
        }

        public TemplateManager(IRuntime runtime, string templateDownloadPath, string rootTemplateName, string rootAssemblyName)
            : this(runtime, templateDownloadPath)
        {
            // If this has been instantiated with a root template, this call to GetTemplate()
            // will result in its synchronous load.
            Template root;
            GetTemplate(rootTemplateName, rootAssemblyName, out root);

            // The root lookup may have queued a download and set _hasNew. That flag is cleared so
            // the root does not count as a newly added template.
            _hasNew = false;
        }
        #endregion

        #region Public methods
        public static string GetTemplateClassName(string templateName)
        {
            // Example: a name that MakeValidIdent leaves unchanged, "Sales", gives "Tmpl_Sales".
            // The type name then repeats it as "EvmeDex.Server.Tmpl_Sales.Tmpl_Sales".
            return string.Format("Tmpl_{0}", templateName.MakeValidIdent());
        }

        public static string GetTemplateTypeName(string templateName)
        {
            return string.Format("EvmeDex.Server.{0}.{0}", GetTemplateClassName(templateName));
        }

        public static string GetTemplateNamespace(string templateName)
        {
            return string.Format("EvmeDex.Server.{0}", GetTemplateClassName(templateName));
        }

        public static string GetTemplateAssemblyQualifiedName(string templateName, string assemblyName)
        {
            // If no assembly is passed, build one that matches what the Silverlight compiler sets for the assembly name by default.
            if (string.IsNullOrEmpty(assemblyName))
                return string.Format("{0}, {1}, Version=1.0.0.0, Culture=neutral", GetTemplateTypeName(templateName), templateName.MakeValidIdent());      
            else
                return string.Format("{0}, {1}", GetTemplateTypeName(templateName), assemblyName);
        }


        private WebClient GetAvailableWebClient()
        {
            // Clients are created lazily, and their handlers are attached only once, at creation.
            // Returns the first idle client, or null when all four are busy.
            for (int i = 0; i < ConcurrentDownloads; ++i)
            {
                if (_webClients[i] == null)
                {
                    _webClients[i] = new WebClient();
                    _webClients[i].OpenReadCompleted += new OpenReadCompletedEventHandler(webClient_OpenReadCompleted);
                    _webClients[i].DownloadProgressChanged += new DownloadProgressChangedEventHandler(webClient_DownloadProgressChanged);
                }

                if (!_webClients[i].IsBusy)
                {
                    return _webClients[i];
                }
            }

            return null;
        }


        private TemplateInfo GetTemplateInfoToDownload()
        {
            // Takes whichever unstarted entry the dictionary enumerates first, not necessarily the
            // oldest.
            foreach (KeyValuePair<string, TemplateDownloadInfo> template in this._downloadQueue)
            {
                if (!template.Value.Progress.started)
                {
                    return template.Value.Template;
                }
            }

            return null;
        }


        private void EnqueueTemplateDownload(string templateName, string assemblyName)
        {
            TemplateInfo tplInfo = new TemplateInfo(templateName, assemblyName);

            this.EnqueueTemplateDownload(tplInfo);
        }


        /// <summary>
        /// A null argument means "start the next waiting entry", which is how completed downloads
        /// keep the queue moving. A non-null argument means a new template to queue.
        /// </summary>
        private void EnqueueTemplateDownload(TemplateInfo tplInfo)
        {
            bool existingTemplate = tplInfo == null;

            if (existingTemplate)
            {
                tplInfo = this.GetTemplateInfoToDownload();
            }

            if (tplInfo == null)
            {
                // Nothing queued to download.
                return;
            }

            TemplateDownloadInfo info = new TemplateDownloadInfo();
            info.Template = tplInfo;

            this._hasNew = true;

            // Is a download process already in place?
            WebClient webClient = this.GetAvailableWebClient();
            // When a client is free, a new template is added already marked started, and a waiting
            // entry is marked started in place. The download then begins.
            if (webClient != null)
            {
                // There's no download in place.  Start a download.
                if (!existingTemplate)
                {
                    info.Progress = new DownloadProgress(0, 0, true);
                    _downloadQueue.Add(tplInfo.TemplateName, info);
                }
                else
                {
                    _downloadQueue[tplInfo.TemplateName].Progress.started = true;
                }
  
                Uri uri;
                if (String.IsNullOrEmpty(_templateDownloadPath))
                {
                    // With no download path, the request is the relative "<name>.dll". The simple
                    // name of the assembly is used when one was given, otherwise the template
                    // name.
                    uri = new Uri(string.Format("{0}.dll", String.IsNullOrEmpty(tplInfo.AssemblyName) ? tplInfo.TemplateName : new AssemblyName(tplInfo.AssemblyName).Name), UriKind.Relative);
                }
                else
                {
                    // With a path, the URL-encoded template name is appended to it. The URI is
                    // absolute only when the path starts with "http:" or "https:".
                    uri = new Uri(_templateDownloadPath + HttpUtility.UrlEncode(tplInfo.TemplateName), ((_templateDownloadPath.StartsWith("http:", StringComparison.OrdinalIgnoreCase) || _templateDownloadPath.StartsWith("https:", StringComparison.OrdinalIgnoreCase)) ? UriKind.Absolute : UriKind.Relative));
                }
                
                // tplInfo travels as the user state, so both event handlers know which queue entry
                // the callback belongs to.
                webClient.OpenReadAsync(uri, tplInfo);
            }
            else
            {
                // All clients are busy, so a new template waits in the queue with Zero progress
                // (not started). If this was a call to start a waiting entry, nothing changes and
                // the entry stays queued.
                if (!existingTemplate)
                {
                    info.Progress = DownloadProgress.Zero;
                    _downloadQueue.Add(tplInfo.TemplateName, info);
                }
            }
        }


        public bool GetTemplate(string templateName, string assemblyName, out Template template)
        {
            // Lookup order: loaded templates first. Next, unless a download is already pending, a
            // non-throwing, case-insensitive Type.GetType. Finally a queued download. A template
            // already in the queue returns false without a second request.
            if (_templateDict.TryGetValue(templateName, out template))
            {
                return true;
            }

            if (!_downloadQueue.ContainsKey(templateName))
            {
                string typeName = GetTemplateAssemblyQualifiedName(templateName, assemblyName);

                Type tplType = Type.GetType(typeName, false, true);
                if (tplType != null)
                {
                    template = new Template(templateName, assemblyName, tplType, _runtime);
                    AddNewTemplate(template);
                    return true;
                }

                EnqueueTemplateDownload(templateName, assemblyName);
            }

            return false;
        }

    
        public T FindComponent<T>(string compName) where T : Component
        {
            T comp = default(T);

            // Returns the component from the first template, in dictionary order, whose
            // GetComponentSafe finds it. Returns null (the default) when none does.
            foreach (Template template in _templateDict.Values)
            {
                if ((comp = template.GetComponentSafe<T>(compName)) != null)
                {
                    break;
                }
            }

            return comp;
        }


        private void AddNewTemplate(Template template)
        {
            // Dictionary.Add throws if a template of the same name is already loaded.
            _templateDict.Add(template.Name, template);

            if (_templateDownloaded != null)
            {
                // IncompleteDownloads is read after the finished entry has left the queue, so it
                // counts only what is still outstanding.
                this._templateDownloaded(this, new TemplateDownloadedEventArgs(template.Name, template.AssemblyName, IncompleteDownloads));
            }
            else
            {
                this._downloadNotificationQueue.Add(new TemplateDownloadedEventArgs(template.Name, template.AssemblyName, IncompleteDownloads));
            }
        }


        public void ResetNew()
        {
            _hasNew = false;
        }

        public bool NewTemplatesAdded
        {
            get { return _hasNew; }
        }

        public int IncompleteDownloads
        {
            get { return _downloadQueue.Count; }
        }

        public int CompletedDownloads
        {
            get { return _completedDownloads.Count; }
        }
        #endregion


        #region Event Handlers

        private void webClient_OpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            TemplateInfo tplInfo = (TemplateInfo)e.UserState;
            if (e.Error == null && !e.Cancelled && e.Result != null)
            {
                // The assembly is loaded from the downloaded bytes. The type is then resolved
                // against the loaded assembly's full name rather than the name that was requested.
                AssemblyPart tplAssemblyPart = new AssemblyPart();
                // The response stream need not be seekable, so it is buffered to learn its length.
                System.IO.MemoryStream tplBytes = new System.IO.MemoryStream();
                e.Result.CopyTo(tplBytes);
                tplBytes.Position = 0;
                Assembly tplAssembly = tplAssemblyPart.Load(tplBytes);
                string typeName = GetTemplateAssemblyQualifiedName(tplInfo.TemplateName, tplAssembly.FullName);
                
                Type tplType = Type.GetType(typeName, false, true);
                if (tplType == null)
                {
                    // Both failure paths drop the entry and start the next waiting download before
                    // throwing, so one bad template does not stop the queue.
                    this._downloadQueue.Remove(tplInfo.TemplateName);
                    this.EnqueueTemplateDownload(null);
                    throw new Exception(string.Format("Type '{0}' not found in template '{1}'.", GetTemplateClassName(tplInfo.TemplateName), tplInfo.TemplateName));
                }

                this._downloadQueue.Remove(tplInfo.TemplateName);
                // The finished size feeds the progress totals and the size estimate used for
                // templates not yet started.
                this._completedDownloads.Add(new DownloadProgress((int)tplBytes.Length));
                this.AddNewTemplate(new Template(tplInfo.TemplateName, tplInfo.AssemblyName, tplType, _runtime));

                // Kick off the next download.
                this.EnqueueTemplateDownload(null);
            }
            else
            {
                this._downloadQueue.Remove(tplInfo.TemplateName);
                this.EnqueueTemplateDownload(null);
                throw new Exception(string.Format("Failed to download the compiled template '{0}.dll'.", tplInfo.TemplateName), e.Error);
            }
        }


        private void webClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // With no progress subscriber, even the stored per-entry progress is left untouched.
            if (TemplateDownloadProgressChanged != null)
            {
                TemplateInfo tplInfo = (TemplateInfo)e.UserState;
                // The long byte counts are narrowed to int. An unknown total becomes the received
                // count through the DownloadProgress constructor.
                this._downloadQueue[tplInfo.TemplateName].Progress = new DownloadProgress((int)e.TotalBytesToReceive, (int)e.BytesReceived);
                
                DownloadProgress progress = DownloadProgress.Zero;
                int totalBytes = 0;
                int templateCount = 0;

                // Progress on completed downloads.
                foreach (DownloadProgress prog in this._completedDownloads)
                {
                    progress += prog;
                    totalBytes += prog.total;
                    templateCount++;
                }

                // Progress on in-flight downloads.
                foreach (TemplateDownloadInfo info in this._downloadQueue.Values)
                {
                    if (!info.Progress.started)
                    {
                        // A waiting entry counts as the running average size of the templates
                        // tallied so far, with nothing received, so it lowers the percentage.
                        // Example: completed sizes 400 and 200 give an estimate of 300.
                        progress += new DownloadProgress(totalBytes / templateCount, 0);    // Average downloads have dibsies!
                    }
                    else
                    {
                        progress += info.Progress; // -- Add to the overall progress indicator.
                        totalBytes += info.Progress.total;
                        templateCount++;
                    }
                }
                
                // The percentage comes from DownloadProgress's explicit int conversion of the
                // summed totals.
                TemplateDownloadProgressChanged(this, new TemplateDownloadProgressChangedEventArgs(progress.received, progress.total, (int)progress, this.IncompleteDownloads));
            }
        }

        #endregion
    }
}
