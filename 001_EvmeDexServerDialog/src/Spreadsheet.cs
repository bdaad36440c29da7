/*
 * A DataGrid that captures its template part named HorizontalScrollbar each time the template is
 * applied; HorizontalScrollBar is null before then or if no such ScrollBar exists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace EvmeDex.Server.Dialog
{
    public class Spreadsheet : DataGrid
    {
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _horizontalScrollBar = GetTemplateChild("HorizontalScrollbar") as ScrollBar;
        }

        public ScrollBar HorizontalScrollBar
        {
            get { return _horizontalScrollBar; }
        }

        #region private members

        private ScrollBar _horizontalScrollBar;

        #endregion
    }
}
