using System.Windows;
using System.Windows.Controls;

namespace EvmeDex.Server.Dialog
{
    public class EditableComboBox : AutoCompleteBox
    {
        public EditableComboBox()
        {
            // Make sure the source items are shown when you tap the drop-down
            // with no text entered.  By setting the minimum prefix length to 0
            // this behavior will occur.
            MinimumPrefixLength = 0;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The template must supply a DropDownTextBox named Text; otherwise this line throws.
            DropDownTextBox dropDownTextBox = GetTemplateChild("Text") as DropDownTextBox;
            dropDownTextBox.TemplateApplied += new System.EventHandler(dropDownTextBox_TemplateApplied);
        }

        // This property flips protection on the base class property to internal
        // so we can access the selected option in the drop-down list for proper
        // marshalling of custom selection syncing behavior...
        internal ISelectionAdapter OptionSelectionAdapter
        {
            get { return base.SelectionAdapter; }
        }

        void dropDownTextBox_TemplateApplied(object sender, System.EventArgs e)
        {
            // The AutoCompleteBox control doesn't expose a click event or enough
            // functionality to manually wire up to this event within its template.
            // To get around this deficiency, we wait for the template to be applied
            // and then hook directly into the drop-down toggle button yourself.
            var toggleButton = (sender as DropDownTextBox).DropDownButton;
            // A template without a DropDownToggle part makes this throw.
            toggleButton.Click += new RoutedEventHandler(toggleButton_Click);
        }

        void toggleButton_Click(object sender, RoutedEventArgs e)
        {
            // Only opens the list. A second click does not close it here.
            if (! this.IsDropDownOpen)
            {
                this.IsDropDownOpen = true;
            }
        }
    }
}
