using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Liquid;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog
{
	public class MultipleChoiceVariableCell : VariableCell
	{
		internal MultipleChoiceVariableCell(DialogItemNode dialogItemNode)
			: base(dialogItemNode)
		{
		}

		/// <summary>
		/// The answer is a string array of option names. For an editable choice it may instead hold
		/// one typed string.
		/// </summary>
		public override object Answer
		{
			get
			{
				return this.DialogItemNode.ListAnswer;
			}
			set
			{
				this.DialogItemNode.ListAnswer = value == null ? null : value as String[];
			}
		}

		// Overridden to return the option prompt of the selected option (if a regular multiple choice)
		// or just to return the typed value (if an editable multiple choice)
		public override string DisplayAnswer
		{
			get
			{
				string[] choices = this.DialogItemNode.ListAnswer;

				if (choices == null || choices.Length == 0)
					return string.Empty;

				var options = this.DialogItemNode.GetOptions();
				// Only the first option in option order that matches is shown, even when several
				// are selected.
				var selectedOption = options.FirstOrDefault(option => choices.Contains(option.Name));

				MultipleChoiceVariable mcvar = this.DialogItemNode.DialogItem as MultipleChoiceVariable;

				// An editable single choice with a typed value that matches no option shows that
				// typed text as it is.
				if (!mcvar.MultipleSelect && mcvar.OtherAllowed)	// Editable multiple choice
				{
					if (selectedOption == null)
						return choices[0];
				}

				return selectedOption != null ? selectedOption.Prompt : string.Empty;
			}
		}

		internal override void SaveAnswer()
		{
			MultipleChoiceVariable mcvar = this.DialogItemNode.DialogItem as MultipleChoiceVariable;

			// Only editable choices need saving here. Regular combo boxes write the answer as soon
			// as the selection changes.
			if (!mcvar.MultipleSelect && mcvar.OtherAllowed)	// Editable multiple choice
			{
				// Check if the text matches any of the options by prompt and pick the associated option name if it is a match.
				MultChoiceEditableComboBoxControl editableComboBox = this._editControl as MultChoiceEditableComboBoxControl;
				// Typed text is matched to an option by exact prompt, using case-sensitive
				// equality.
				var selectedOption = DialogItemNode.GetOptions().FirstOrDefault(option => option.Prompt == editableComboBox.Text);

				if (selectedOption == null)
				{
					// This means a user-typed answer that doesn't match any options - answer should be the string they typed
					this.Answer = String.IsNullOrEmpty(editableComboBox.Text) ? null : new string[] { editableComboBox.Text };
				}
				else
				{
					// We already picked an option. If we picked it from the editable list
					// we don't want to change this to the name because the script
					// tables require the prompt.
					if (editableComboBox.SelectedOption == null)
					{
						this.Answer = new string[] { selectedOption.Name };
					}
				}
			}
		}



		internal override void BeginEdit(Control control, string optionName)
		{
			base.BeginEdit(control, optionName);

			// Determine all the currently selected options
			List<string> choices = null;
			string[] currentSelection = this.Answer as string[];
			// Null or empty answers leave choices null, which clears the control below.
			if (currentSelection != null && currentSelection.Length > 0)
				choices = new List<string>(currentSelection);

			// Convert the options to option prompts so that the comboboxes can more effectively display them.
			var optionPrompts = DialogItemNode.GetOptions().Select(option => OptionPrompt.ToOptionPrompt(option)).ToList();

			MultipleChoiceVariable mcvar = this.DialogItemNode.DialogItem as MultipleChoiceVariable;
			if (!mcvar.MultipleSelect && mcvar.OtherAllowed)	// Editable comboboxes
			{
				MultChoiceEditableComboBoxControl editableComboBox = this._editControl as MultChoiceEditableComboBoxControl;
				editableComboBox.ItemsSource = optionPrompts;

				if (choices == null)
					editableComboBox.Text = null;
				else
				{
					// Only the first matching option is selected, so a single-select control shows
					// one value.
					var selectedOption = optionPrompts.FirstOrDefault(optionPrompt => choices.Contains(optionPrompt.Name));
					if (selectedOption != null)
						editableComboBox.SelectedOption = selectedOption;
					else
						editableComboBox.Text = choices[0];
				}

				// The handler is added after the initial selection is set, so setting up the
				// editor does not write an answer.
				editableComboBox.SelectionChanged += editableComboBox_SelectionChanged;
			}
			else   // Regular comboboxes
			{
				MultChoiceComboBox comboBox = this._editControl as MultChoiceComboBox;
				comboBox.ItemsSource = optionPrompts;

				if (choices == null)
					comboBox.SelectedItem = null;
				else
				{
					var selectedOption = optionPrompts.FirstOrDefault(optionPrompt => choices.Contains(optionPrompt.Name));
					if (selectedOption != null)
						comboBox.SelectedItem = selectedOption;
					else
						comboBox.SelectedItem = null;
				}

				comboBox.SelectionChanged += comboBox_SelectionChanged;
			}
		}

		/// <summary>
		/// The handler removed must match the one BeginEdit added, so the same flag test chooses
		/// the control type.
		/// </summary>
		internal override void EndEdit()
		{
			if (this._editControl != null)
			{
				MultipleChoiceVariable mcvar = this.DialogItemNode.DialogItem as MultipleChoiceVariable;
				if (!mcvar.MultipleSelect && mcvar.OtherAllowed)	// Editable comboboxes
				{
					MultChoiceEditableComboBoxControl editableComboBox = this._editControl as MultChoiceEditableComboBoxControl;
					editableComboBox.SelectionChanged -= editableComboBox_SelectionChanged;
				}
				else   // Regular comboboxes
				{
					MultChoiceComboBox comboBox = this._editControl as MultChoiceComboBox;
					comboBox.SelectionChanged -= comboBox_SelectionChanged;
				}
			}

			base.EndEdit();
		}

		private void comboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			MultChoiceComboBox comboBox = sender as MultChoiceComboBox;

			if (comboBox.SelectedItem != null)
			{
				// The answer is always replaced with a single option; this editor never keeps more
				// than one selection.
				this.Answer = new string[] { (comboBox.SelectedItem as OptionPrompt).Name };
				this.OnOptionSelected((comboBox.SelectedItem as OptionPrompt).Name);
			}
			else
			{
				this.Answer = null;
				this.OnOptionSelected(null);
			}
		}

		private void editableComboBox_SelectionChanged(object sender, EventArgs e)
		{
			MultChoiceEditableComboBoxControl editableComboBox = sender as MultChoiceEditableComboBoxControl;
			if (editableComboBox.SelectedOption != null)
			{
				Answer = new string[] { editableComboBox.SelectedOption.Name };
				this.OnOptionSelected(editableComboBox.SelectedOption.Name);
			}
			else
			{
				Answer = null;
				this.OnOptionSelected(null);
			}
		}


		// This event is fired when an option is selected
		internal event EventHandler<OptionSelectedEventArgs> OptionSelected;

		private void OnOptionSelected(string optionName)
		{
			if (OptionSelected != null)
				OptionSelected(this, new OptionSelectedEventArgs(optionName));
		}
	}
}
