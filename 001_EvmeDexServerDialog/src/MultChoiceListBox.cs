/*
 * Exposes the template's ScrollViewer part of a list box to other code in its assembly.
 */
using System.Windows;
using System.Windows.Controls;

namespace EvmeDex.Server.Dialog
{
    internal class MultChoiceListBox : ListBox
    {
        ScrollViewer _scrollViewer;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Capture scroll viewer when the template is applied...
            _scrollViewer = this.GetTemplateChild("ScrollViewer") as ScrollViewer;
        }

        /// <summary>
        /// Null until OnApplyTemplate has run, or if the template has no ScrollViewer part of that
        /// type.
        /// </summary>
        internal ScrollViewer ScrollViewer
        {
            get { return _scrollViewer; }
        }
    }
}
