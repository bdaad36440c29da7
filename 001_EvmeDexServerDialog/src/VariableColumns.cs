/*
 * Defines DataGrid columns for dialog variables, each built from a column number that indexes the
 * row's Cells collection. Subclasses describe the control and bindings they need as Binding
 * records and pass them to CreateCellTemplate. That method writes a DataTemplate as XAML text and
 * loads it with XamlReader. Text, number, date and multiple-choice columns share a TextBlock
 * display template and add an editing template for their type. True/false and child-dialog columns
 * put the interactive control in the display template and mark the column read-only.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Data;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog {

	public abstract class VariableColumn : DataGridTemplateColumn {
		/// <summary>
		/// A plain record of one binding to write into XAML: the target attribute, the path on the
		/// row and the mode. Inside these types its name hides the framework Binding class.
		/// </summary>
		protected class Binding {
			internal string Property {
				get;
				set;
			}

			internal string Path {
				get;
				set;
			}

			internal BindingMode Mode {
				get;
				set;
			}
		}

		// This method creates a template that can render text
		protected static DataTemplate CreateTextBlockCellTemplate(int columnNumber) {
			// The Grid takes the cell's Background, while the TextBlock takes its text and
			// foreground. For column 2 the text path is Cells[2].DisplayAnswer, bound one way.
			Binding[] gridBindings = new Binding[] {
				new Binding() {
					Property = "Background",
					Path = String.Format(CultureInfo.InvariantCulture, "Cells[{0}].Background", columnNumber),
					Mode = BindingMode.OneWay
				}
			};
			Binding[] controlBindings = new Binding[] {
				new Binding() {
					Property = "Text",
					Path = String.Format(CultureInfo.InvariantCulture, "Cells[{0}].DisplayAnswer", columnNumber),
					Mode = BindingMode.OneWay
				},
				new Binding() {
					Property = "Foreground",
					Path = String.Format(CultureInfo.InvariantCulture, "Cells[{0}].Foreground", columnNumber),
					Mode = BindingMode.OneWay
				}
			};

			// create the TextBlock cell template
			return CreateCellTemplate(gridBindings, null, "TextBlock", controlBindings, @"HorizontalAlignment='Left' VerticalAlignment='Center' Margin='5,5,5,5' Style='{StaticResource SpreadsheetTextStyle}'");
		}

		/// <summary>
		/// Writes one Grid that wraps a single self-closing control and adds each binding as an
		/// attribute. Either binding array may be null and is then skipped, and controlAttributes
		/// is appended verbatim, so it must already be valid XAML attribute text.
		/// </summary>
		protected static DataTemplate CreateCellTemplate(Binding[] gridBindings, string controlPrefix, string controlTypeName, Binding[] controlBindings, string controlAttributes) {
			// create the XAML for the cell template
			var xaml = new StringBuilder();
			xaml.Append("<DataTemplate ");
			xaml.Append("xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' ");
			xaml.Append("xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' ");
			// This mapping lets the prefix "local" reach controls in the EvmeDex.Server.Dialog
			// namespace of the Dialog assembly.
			xaml.Append("xmlns:local='clr-namespace:EvmeDex.Server.Dialog;assembly=Dialog'>");
			xaml.Append("<Grid ");
			if (gridBindings != null) {
				foreach (var binding in gridBindings)
					xaml.AppendFormat(CultureInfo.InvariantCulture, " {0}='{{Binding Path={1}, Mode={2}}}'", binding.Property, binding.Path, binding.Mode);
			}
			xaml.Append(">");
			// With prefix "local" and type "AnswerDatePicker" this yields <local:AnswerDatePicker,
			// and with no prefix just the bare type name.
			xaml.Append("<"); // Start the control XAML with an angle bracket
			if (!String.IsNullOrEmpty(controlPrefix)) // Do we have a prefix for the control's type name
				xaml.AppendFormat(CultureInfo.InvariantCulture, "{0}:", controlPrefix);
			xaml.AppendFormat(CultureInfo.InvariantCulture, "{0}", controlTypeName); // Append the control type name
			if (controlBindings != null) {
				foreach (var binding in controlBindings) // Append the bindings
					xaml.AppendFormat(CultureInfo.InvariantCulture, " {0}='{{Binding Path={1}, Mode={2}}}'", binding.Property, binding.Path, binding.Mode);
			}
			if (!String.IsNullOrEmpty(controlAttributes)) { // Are there attributes to serialize
				xaml.AppendFormat(CultureInfo.InvariantCulture, " {0}", controlAttributes);
			}
			xaml.Append("/>"); // Close the control XAML with an angle bracket and slash
			xaml.Append("</Grid>");
			xaml.Append("</DataTemplate>");
			xaml.ToString();

			// create the cell template
			return XamlReader.Load(xaml.ToString()) as DataTemplate;
		}
	}

	public class TextVariableColumn : VariableColumn {
		public TextVariableColumn(int columnNumber) {
			// Display uses the shared TextBlock template, while editing swaps in a TextBox bound
			// two way to Cells[n].Answer rather than DisplayAnswer, so edits write back to the
			// answer.
			this.CellTemplate = CreateTextBlockCellTemplate(columnNumber);
			Binding[] controlBindings = new Binding[] {
				new Binding() {
					Property = "Text",
					Path = String.Format(CultureInfo.InvariantCulture, "Cells[{0}].Answer", columnNumber),
					Mode = BindingMode.TwoWay
				}
			};
			this.CellEditingTemplate = CreateCellTemplate(null, null, "TextBox", controlBindings, "Style='{StaticResource SpreadsheetTextInputStyle}'");
		}
	}

	public class NumberVariableColumn : VariableColumn {
		public NumberVariableColumn(int columnNumber) {
			this.CellTemplate = CreateTextBlockCellTemplate(columnNumber);
			Binding[] controlBindings = new Binding[] {
				new Binding() {
					Property = "Text",
					Path = String.Format(CultureInfo.InvariantCulture, "Cells[{0}].Answer", columnNumber),
					Mode = BindingMode.TwoWay
				}
			};
			// The only difference from the text column is the number input style on the TextBox.
			this.CellEditingTemplate = CreateCellTemplate(null, null, "TextBox", controlBindings, "Style='{StaticResource SpreadsheetNumberInputStyle}'");
		}
	}

	public class DateVariableColumn : VariableColumn {
		public DateVariableColumn(int columnNumber) {
			this.CellTemplate = CreateTextBlockCellTemplate(columnNumber);
			Binding[] controlBindings = new Binding[] {
				new Binding() {
					// The date picker binds through its RawText property, two way, to the same
					// Answer path that the text columns edit.
					Property = "RawText",
					Path = String.Format(CultureInfo.InvariantCulture, "Cells[{0}].Answer", columnNumber),
					Mode = BindingMode.TwoWay
				}
			};
			this.CellEditingTemplate = CreateCellTemplate(null, "local", "AnswerDatePicker", controlBindings, "Style='{StaticResource SpreadsheetDateInputStyle}'");
		}
	}

	public class TrueFalseVariableColumn : VariableColumn {
		public TrueFalseVariableColumn(int columnNumber, TrueFalseGroupType groupType) {
			Binding[] controlBindings = new Binding[] {
				new Binding() {
					Property = "IsEnabled",
					Path = String.Format(CultureInfo.InvariantCulture, "Cells[{0}].IsEnabled", columnNumber),
					Mode = BindingMode.OneWay
				},
				new Binding() {
					Property = "IsChecked",
					Path = String.Format(CultureInfo.InvariantCulture, "Cells[{0}].Answer", columnNumber),
					Mode = BindingMode.TwoWay
				}
			};
			// Any group type other than SingleSelect renders as a CheckBox.
			string controlTypeName = (groupType == TrueFalseGroupType.SingleSelect) ? "RadioButton" : "CheckBox";
			CellTemplate = CreateCellTemplate(null, null, controlTypeName, controlBindings, "HorizontalAlignment='Center' VerticalAlignment='Center' Style='{StaticResource SpreadsheetTrueFalseInputStyle}'");
			// There is no editing template, so the read-only flag keeps the grid out of edit mode,
			// and the control's two-way IsChecked binding updates the answer directly.
			IsReadOnly = true;
		}
	}

	public class MultipleChoiceVariableColumn : VariableColumn {
		public MultipleChoiceVariableColumn(int columnNumber, MultipleChoiceVariable mcVariable) {
			CellTemplate = CreateTextBlockCellTemplate(columnNumber);
			// The editable combo box, which gets no bindings or attributes, is used only when
			// single selection allows other answers. For example, MultipleSelect false with
			// OtherAllowed true picks it, while MultipleSelect true always picks the plain combo
			// box.
			if (!(mcVariable.MultipleSelect || !mcVariable.OtherAllowed))
				CellEditingTemplate = CreateCellTemplate(null, "local", "MultChoiceEditableComboBoxControl", null, null);
			else
				CellEditingTemplate = CreateCellTemplate(null, "local", "MultChoiceComboBox", null, "DisplayMemberPath='Prompt' Style='{StaticResource SpreadsheetMultipleChoiceComboBoxInputStyle}' ItemContainerStyle='{StaticResource SpreadsheetMultipleChoiceComboBoxItemStyle}'");
		}
	}

	public class ChildDialogColumn : VariableColumn {
		public ChildDialogColumn(int columnNumber, TrueFalseGroupType groupType) {
			Binding[] controlBindings = new Binding[] {
				new Binding() {
					Property = "IsEnabled",
					Path = String.Format(CultureInfo.InvariantCulture, "Cells[{0}].IsEnabled", columnNumber),
					Mode = BindingMode.OneWay
				},
				new Binding() {
					Property = "AnsweredStatus",
					Path = String.Format(CultureInfo.InvariantCulture, "Cells[{0}].AnsweredStatus", columnNumber),
					Mode = BindingMode.OneWay
				},
				new Binding() {
					Property = "IsChecked",
					Path = String.Format(CultureInfo.InvariantCulture, "Cells[{0}].Answer", columnNumber),
					Mode = BindingMode.TwoWay
				},
				new Binding() {
					Property = "IsButtonEnabled",
					Path = String.Format(CultureInfo.InvariantCulture, "Cells[{0}].IsButtonEnabled", columnNumber),
					Mode = BindingMode.OneWay
				},
				new Binding() {
					Property = "NavigateToChildCommand",
					Path = String.Format(CultureInfo.InvariantCulture, "Cells[{0}].NavigateToChildCommand", columnNumber),
					Mode = BindingMode.OneWay
				}
			};
			// The group type enum is written by name into the GroupType attribute, for example
			// GroupType='SingleSelect'. The five bindings carry the cell's enabled and answered
			// state, its answer, button enablement and the navigate command.
			CellTemplate = CreateCellTemplate(null, "local", "ChildDialogControl", controlBindings, string.Format(CultureInfo.InvariantCulture, "HorizontalAlignment='Center' VerticalAlignment='Center' GroupType='{0}'", groupType));
			IsReadOnly = true;
		}
	}
}
