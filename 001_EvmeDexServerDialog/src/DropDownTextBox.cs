/*
 * Extends TextBox to announce when its template is applied, so a container can wait for that
 * moment and then reach its drop-down toggle.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace EvmeDex.Server.Dialog
{
    public class DropDownTextBox : TextBox
    {
        public event EventHandler TemplateApplied;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (TemplateApplied != null)
            {
                TemplateApplied(this, new EventArgs());
            }
        }

        /// <summary>
        /// Null until the template is applied, or if the DropDownToggle part is missing or is not a
        /// ToggleButton.
        /// </summary>
        public System.Windows.Controls.Primitives.ToggleButton DropDownButton
        {
            get { return GetTemplateChild("DropDownToggle") as System.Windows.Controls.Primitives.ToggleButton; }
        }
    }
}
