using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using EvmeDex.Server.Engine;
using System.Collections;

namespace EvmeDex.Server.Dialog
{
    public partial class MultChoiceEditableComboBoxControl : UserControl
    {
        /// <summary>
        /// Only a committed selection raises SelectionChanged. Drop-down highlighting alone never
        /// does.
        /// </summary>
        OptionPrompt _selectedOption;       // The "official" selection that has been set either through public API or by committing a drop-down selection...
        OptionPrompt _dropDownSelection;    // A "pending" selection that was made from the drop-down but hasn't been committed yet...

        public MultChoiceEditableComboBoxControl()
        {
            InitializeComponent();
            // The handlers are wired on Loaded, when the template parts should exist. If Loaded
            // fires again, they are added a second time.
            Loaded += new RoutedEventHandler(MultChoiceEditableComboBoxControl_Loaded);
        }

        public IEnumerable ItemsSource
        {
            get { return EditableComboBox.ItemsSource; }
            set { EditableComboBox.ItemsSource = value; }
        }

        void MultChoiceEditableComboBoxControl_Loaded(object sender, RoutedEventArgs e)
        {
            EditableComboBox.ValueMemberPath = "Prompt";

            EditableComboBox.SelectionChanged += new SelectionChangedEventHandler(EditableComboBox_SelectionChanged);
            EditableComboBox.DropDownOpened += new RoutedPropertyChangedEventHandler<bool>(EditableComboBox_DropDownOpened);
            EditableComboBox.DropDownClosed += new RoutedPropertyChangedEventHandler<bool>(EditableComboBox_DropDownClosed);
        }

        void EditableComboBox_DropDownOpened(object sender, RoutedPropertyChangedEventArgs<bool> e)
        {
            // Only allow an item to be selected in the drop-down list if the text matches...
            var selectedItem = EditableComboBox.ItemsSource.Cast<OptionPrompt>().FirstOrDefault(optionPrompt => optionPrompt.Prompt == Text);
            EditableComboBox.OptionSelectionAdapter.SelectedItem = selectedItem;
        }

        void EditableComboBox_DropDownClosed(object sender, RoutedPropertyChangedEventArgs<bool> e)
        {
            // Closing without picking from the list, such as after typing, commits nothing.
            if (_dropDownSelection == null)
            {
                return;
            }

            // If we had no selection or the new selection coming in is different from the existing selection,
            // take the new selection as final...
            if (_selectedOption == null || !ReferenceEquals(_selectedOption, _dropDownSelection))
            {
                // Commit our pending selection from the drop-down...
                _selectedOption = _dropDownSelection;

                // Fire the event...
                OnSelectionChanged();
            }

            // The pending selection is used up by this close...
            _dropDownSelection = null;
        }

        void EditableComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // If this event got triggered due to a selection change in the drop-down list,
            // save that as a pending selection...
            if (e.AddedItems.Count > 0)
            {
                // Only additions are stored. Removals leave the pending value as it was until the
                // drop-down closes.
                _dropDownSelection = e.AddedItems[0] as OptionPrompt;
            }
        }

        public event EventHandler SelectionChanged;
        private void OnSelectionChanged()
        {
            if (SelectionChanged != null)
            {
                SelectionChanged(this, new EventArgs());
            }
        }

        public OptionPrompt SelectedOption
        {
            get { return _selectedOption; }
            set
            {
                _selectedOption = value;
                // A null option clears the text and does not raise SelectionChanged.
                EditableComboBox.Text = _selectedOption != null ? _selectedOption.Prompt : string.Empty;
            }
        }

        /// <summary>
        /// The getter returns the displayed prompt text, while the setter looks up by option Name.
        /// Assigning back the value read from the getter therefore only matches when Name equals
        /// Prompt.
        /// </summary>
        public string Text
        {
            get { return EditableComboBox.Text; }
            set
            {
                // If no text was specified, clear things out...
                if (string.IsNullOrEmpty(value))
                {
                    EditableComboBox.Text = string.Empty;
                    _selectedOption = null;
                    return;
                }

                // Otherwise, go find the matching option prompt...
                _selectedOption = EditableComboBox.ItemsSource.Cast<OptionPrompt>().FirstOrDefault(optionPrompt => optionPrompt.Name == value);

                // If an option prompt was found, set the text to its prompt;
                // otherwise set set the text to the specified text...
                EditableComboBox.Text = _selectedOption != null ? _selectedOption.Prompt : value;

            }
        }
    }
}
