/*
 * Lets the user pick one row from a data source to fill in answers, shown as a child window with
 * one grid column per answer-source column. The constructor builds the columns from the interview
 * node, shows a busy indicator and asks the node to load rows, passing DataSourceRowsLoaded as the
 * callback. That callback either reports the load error or binds the rows, and it clears the busy
 * state in every case. When DialogResult is true, set by the Select button or by a double click,
 * callers read SelectedRow and MappedNodes. AnswerSourceValueConverter turns the engine's IValue
 * cell values into plain display values.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Text;
using System.Collections.Generic;

using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog
{
    public partial class AnswerSourceWindow : ChildWindow
    {
        /// <summary>
        /// Supplies both the column definitions and the rows through LoadDataSourceRows.
        /// </summary>
        private InterviewNode _interviewNode;
        /// <summary>
        /// Stays null until DataSourceRowsLoaded runs, which MappedNodes relies on to return null.
        /// </summary>
        private DataSourceLoadResult _dataSourceLoadResult;

        public AnswerSourceWindow(InterviewNode interviewNode)
        {
            InitializeComponent();
            _interviewNode = interviewNode;

            // Get the SpreadsheetRowHeight from the resources, and use this to set the height
            // of the rows in the DataGrid.
            object sp = System.Windows.Application.Current.Resources["SpreadsheetRowHeight"];
            if (sp != null)
            {
                // A boxed value of any type other than double, even an int such as 20, gives null
                // here and is ignored.
                double? d = sp as double?;
                // Values below 18 are ignored and the grid keeps its own row height; for example
                // 16 is skipped and 24 is applied.
                if (d != null && d.Value >= 18)
                {
                    this.DataGrid.RowHeight = d.Value;
                }
            }

            // Passing handledEventsToo as true means the handler still runs after a cell or row
            // has already marked the mouse-down as handled, which the double-click check depends
            // on.
            this.DataGrid.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnMouseLeftButtonDown), true);

            this.ChildWindowTitle.Text = Locale.GetStr("ui_selectcaption");
            this.CancelButtonText.Text = Locale.GetStr("ui_cancel");
            this.SelectButtonText.Text = InterviewNode.FixAmpersands(Locale.GetStr("ui_select"), false);

            // Columns come from the node's metadata alone, so they exist before any rows arrive.
            DefineColumns(_interviewNode.AnswerSourceColumns);

            this.BusyIndicator.BusyContent = Locale.GetStr("ui_dataload");
            // The overlay appears only if loading is still running one second after IsBusy is set.
            this.BusyIndicator.DisplayAfter = TimeSpan.FromSeconds(1);
            this.BusyIndicator.IsBusy = true;

            // The busy state set above is cleared only in DataSourceRowsLoaded.
            _interviewNode.LoadDataSourceRows(DataSourceRowsLoaded);
        }

        private void DataSourceRowsLoaded(DataSourceLoadResult dataSourceLoadResult)
        {
            try
            {
                _dataSourceLoadResult = dataSourceLoadResult;

                // On error the alert is shown and no ItemsSource is set, so the grid stays empty.
                if (_dataSourceLoadResult.Error != null)
                {
                    Engine.Engine.ExceptionAlert("err_datarequest", _dataSourceLoadResult.Error);
                }
                else
                {
                    System.Windows.Data.PagedCollectionView c = new System.Windows.Data.PagedCollectionView(_dataSourceLoadResult.DataSourceRows);
                    // A PageSize of 0 turns paging off, so every row is shown in one page.
                    c.PageSize = 0;
                    this.DataGrid.ItemsSource = c;
                }
            }
            finally
            {
                // Runs even if the alert or the binding throws, so the window never stays stuck
                // behind the busy overlay.
                this.BusyIndicator.IsBusy = false;
            }
        }

        private void DefineColumns(IEnumerable<DialogItemNode> answerSourceColumns)
        {
            DataGridBoundColumn dataGridBoundColumn;
            StringBuilder stringBuilder;
            Binding dataBinding;

            foreach (DialogItemNode dialogItemNode in answerSourceColumns)
            {
                dataGridBoundColumn = null;

                // Text and number variables get a text column and true/false variables a check box
                // column; any other type gets no column at all.
                switch (dialogItemNode.DialogItem.Type)
                {
                    case DialogItemType.TextVariable:
                    case DialogItemType.NumberVariable:
                        dataGridBoundColumn = new DataGridTextColumn();
                        break;
                    case DialogItemType.TrueFalseVariable:
                        dataGridBoundColumn = new DataGridCheckBoxColumn();
                        break;
                    default:
                        dataGridBoundColumn = null;
                        break;
                }

                if (dataGridBoundColumn != null)
                {
                    if (string.IsNullOrEmpty(dialogItemNode.Prompt))
                    {
                        // An empty prompt falls back to the item's name as the header.
                        dataGridBoundColumn.Header = InterviewNode.FixAmpersands(dialogItemNode.DialogItem.Name, false);
                    }
                    else
                    {
                        stringBuilder = new StringBuilder();
                        // The prompt may contain dot codes; formatting them as plain unwrapped
                        // text gives a single-line header.
                        DialogControl.DotCodeParser.Parse(new StringParserSource(dialogItemNode.Prompt), new StringFormatter(stringBuilder, TextWrapping.NoWrap), false);
                        dataGridBoundColumn.Header = InterviewNode.FixAmpersands(stringBuilder.ToString(), false);
                    }

                    // The indexer path reads each row by property name; for example a name of
                    // "Amount" gives the path "[Amount]".
                    dataBinding = new Binding(string.Format("[{0}]", _interviewNode.GetDataSourcePropertyName(dialogItemNode)))
                    {
                        // OneTime reads each cell once when it is shown, so later changes to a row
                        // are not reflected.
                        Mode = BindingMode.OneTime,
                        Converter = new AnswerSourceValueConverter(),
                    };

                    dataGridBoundColumn.Binding = dataBinding;
                    this.DataGrid.Columns.Add(dataGridBoundColumn);
                }
            }
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Single clicks are left to the grid for selection; the second click of a double click
            // closes the window with the currently selected row.
            if (e.ClickCount == 2)
            {
                // If the user double clicks on a grid cell, close the dialog with the OK result
                this.DialogResult = true;
            }
        }

        public IDataSourceRow SelectedRow
        {
            // Null when no row is selected.
            get { return (IDataSourceRow)this.DataGrid.SelectedItem; }
        }

        public IEnumerable<DialogItemNode> MappedNodes
        {
            get { return (_dataSourceLoadResult == null) ? null : _dataSourceLoadResult.MappedNodes; }
        }

        private void SelectButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }

    internal class AnswerSourceValueConverter : IValueConverter
    {
        /// <summary>
        /// Anything that is not an IValue, or an unanswered value, gives null and an empty cell.
        /// Dates use day, abbreviated month and four-digit year, for example "5 Mar 2021". Value
        /// types not listed throw.
        /// </summary>
        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            IValue modelValue = value as IValue;
            if (modelValue == null || !modelValue.IsAnswered)
                return null;

            switch (modelValue.Type)
            {
                case EvmeDex.Server.Engine.ValueType.Text:
                    return ((TextValue)modelValue).Value;
                case EvmeDex.Server.Engine.ValueType.Number:
                    return ((NumberValue)modelValue).Value.ToString();
                case EvmeDex.Server.Engine.ValueType.Date:
                    return ((DateValue)modelValue).Value.ToString("d MMM yyyy");
                case EvmeDex.Server.Engine.ValueType.TrueFalse:
                    return ((TrueFalseValue)modelValue).Value;
                case EvmeDex.Server.Engine.ValueType.MultipleChoice:
                    return ((MultipleChoiceValue)modelValue).Value;
                default:
                    throw new Exception(string.Format("AnswerSourceValueConverter cannot convert an IValue of type '{0}'.", modelValue.Type));
            }
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            // The bindings are OneTime, so values are never written back.
            throw new NotSupportedException();
        }
    }
}
