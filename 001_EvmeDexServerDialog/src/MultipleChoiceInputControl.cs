/*
 * Builds and drives the input control for one multiple-choice dialog item, choosing a WPF layout
 * from the variable's Style: a bordered stack or column grid of radio buttons or checkboxes, a
 * list box, or a combo box (a read-only text box, an editable combo, or a plain combo). The
 * constructor builds the visual tree once. After that, user events write the item's ListAnswer,
 * and SetControlAnswer pushes ListAnswer back into the controls. While SetControlAnswer runs,
 * _inUpdateControlAnswer is raised so the Checked and SelectionChanged handlers it triggers do not
 * write the answer again. The width and prompt overrides tell the base class how to lay the
 * control out, and SetResourceOptionName follows focus and selection to pick the active option
 * resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog
{
    internal class MultipleChoiceInputControl : InputControl
    {
        /// <summary>
        /// Button-based styles put the prompt on the left of the bordered group. List and combo
        /// styles keep the base class placement.
        /// </summary>
        protected override PromptPosition PromptPosition {
            get {
                switch (this.Variable<MultipleChoiceVariable>().Style)
                {
                    case MultipleChoiceStyle.RadioButtons:
                    case MultipleChoiceStyle.RadioButtonGrid:
                    case MultipleChoiceStyle.Checkboxes:
                    case MultipleChoiceStyle.CheckboxGrid:
                        return PromptPosition.Left;

                    default:
                        return base.PromptPosition;
                }
            }
        }

        /// <summary>
        /// Every style except Combobox yields a control taller than one line, so the prompt is
        /// pinned to the top. The single-line combo box centers it.
        /// </summary>
        protected override VerticalAlignment PromptVerticalAlignment {
            get {
                if (this.Variable<MultipleChoiceVariable>().Style != MultipleChoiceStyle.Combobox) {
                    return VerticalAlignment.Top;
                }

                return VerticalAlignment.Center;
            }
        }

        /// <summary>
        /// True when the item itself has a resource or when at least one option has one.
        /// _hasOptionResource is filled in at the end of the constructor.
        /// </summary>
        protected override bool HasResource {
            get {
                return base.HasResource || _hasOptionResource;
            }
        }

        protected override string ResourceOptionName {
            get {
                return _resourceOptionName;
            }
        }

        /// <summary>
        /// Acts only when HasResource is true; otherwise nothing changes and _resourceOptionName
        /// keeps its value. A name that matches an option with a non-null Resource becomes the
        /// active resource option. Any other name, including null or empty, clears the option and
        /// leaves the resource enabled only if the item has its own resource.
        /// </summary>
        private void SetResourceOptionName(string resourceOptionName)
        {
            if (HasResource) {
                // Null or empty skips the search. For example, a name "A" whose option has a null
                // Resource gives null here and falls to the else branch.
                Option option = string.IsNullOrEmpty(resourceOptionName) ? null :
                    _dialogItemNode.GetOptions().FirstOrDefault(o => ((o.Name == resourceOptionName) && (o.Resource != null)));
                if (option != null) {
                    // Exact match: use it
                    _resourceOptionName = option.Name;
                    IsResourceEnabled = true;
                }
                else {
                    _resourceOptionName = null;
                    IsResourceEnabled = base.HasResource;
                }
            }
        }

        /// <summary>
        /// When the base reports Default, button styles size from their content (Calculated) and
        /// other styles use Exact. An explicit Exact becomes Calculated whenever an other-text box
        /// exists, which the constructor creates only for RadioButtons, RadioButtonGrid and
        /// SingleSelList with OtherAllowed.
        /// </summary>
        protected override FieldWidth FieldWidth {
            get {
                FieldWidth fieldWidth = base.FieldWidth;
                if (fieldWidth == FieldWidth.Default) {
                    switch (this.Variable<MultipleChoiceVariable>().Style) {
                        case MultipleChoiceStyle.RadioButtons:
                        case MultipleChoiceStyle.RadioButtonGrid:
                        case MultipleChoiceStyle.Checkboxes:
                        case MultipleChoiceStyle.CheckboxGrid:
                            fieldWidth = FieldWidth.Calculated;
                            break;

                        default:
                            fieldWidth = FieldWidth.Exact;
                            break;
                    }
                }
                else if ((fieldWidth == FieldWidth.Exact) && (_otherTextBox != null)) {
                    fieldWidth = FieldWidth.Calculated;
                }

                return fieldWidth;
            }
        }

        /// <summary>
        /// For button styles, the exact width is FieldWidthValue scaled by QuixelFactor. Other
        /// styles use the base value.
        /// </summary>
        protected override double ExactWidth {
            get {
                switch (this.Variable<MultipleChoiceVariable>().Style) {
                    case MultipleChoiceStyle.RadioButtons:
                    case MultipleChoiceStyle.RadioButtonGrid:
                    case MultipleChoiceStyle.Checkboxes:
                    case MultipleChoiceStyle.CheckboxGrid:
                        return FieldWidthValue * QuixelFactor;

                    default:
                        return base.ExactWidth;
                }
            }
        }

        /// <summary>
        /// Width of the widest option prompt, measured with metrics for the control that will show
        /// it. A read-only combo uses the read-only text box metrics; otherwise the list-item
        /// metrics chosen in the constructor are used. Returns 0 for an empty list. It is read only
        /// from the list and combo branches of CalculatedWidth, the only styles that fill
        /// _optionPromptList.
        /// </summary>
        private double MaxOptionPromptWidth {
            get {
                MultipleChoiceVariable variable = this.Variable<MultipleChoiceVariable>();
                double maxWidth = 0;
                foreach (var option in _optionPromptList) {
                    maxWidth = Math.Max(maxWidth, (_dialogItemNode.ReadOnly && (variable.Style == MultipleChoiceStyle.Combobox)) ?
                                            s_readOnlyComboTextBoxMetrics.GetTextWidth(option.Prompt) :
                                            _listItemMetrics.GetTextWidth(option.Prompt));
                }
                return maxWidth;
            }
        }

        /// <summary>
        /// Shared by every instance through the static DialogTextStyle metrics.
        /// </summary>
        protected override double QuixelFactor {
            get { return s_textMetrics.QuixelFactor; }
        }

        /// <summary>
        /// Computed on demand and cached in _calculatedWidth, where 0 means not yet computed. Each
        /// style adds its own allowances to the measured content width.
        /// </summary>
        protected override double CalculatedWidth {
            get {
                if (_calculatedWidth == 0) {
                    MultipleChoiceVariable variable = this.Variable<MultipleChoiceVariable>();

                    switch (variable.Style)
                    {
                        case MultipleChoiceStyle.RadioButtons:
                        case MultipleChoiceStyle.RadioButtonGrid:
                        case MultipleChoiceStyle.Checkboxes:
                        case MultipleChoiceStyle.CheckboxGrid:
                            // The border's horizontal chrome: margin, border thickness and padding
                            // on both sides. With the constructor's thickness 1 and padding 5,
                            // this is 12 plus whatever margins the GroupBoxStyle gives.
                            _calculatedWidth = _border.Margin.Left + _border.BorderThickness.Left + _border.Padding.Left +
                                               _border.Padding.Right + _border.BorderThickness.Right + _border.Margin.Right;

                            // With no buttons, only the chrome is counted, and it is cached
                            // because the zero check below sits inside this branch.
                            if (_buttons.Count > 0) {
                                // ControlWidth of the first button is added once, not once per
                                // column.
                                _calculatedWidth += ControlWidth(_buttons[0]);

                                double maxButtonWidth = 0;
                                foreach (ToggleButton button in _buttons) {
                                    // This reads the rendered ActualWidth of each TextBlock, so
                                    // the result is correct only after layout has run. Before that
                                    // the widths are 0, and such a total is not cached, so it is
                                    // recalculated on the next read.
                                    maxButtonWidth = Math.Max(maxButtonWidth, (button.Content as TextBlock).ActualWidth);
                                }
                                // Each column gets the widest button text plus half a
                                // QuixelFactor. InterColumnSpacing goes between columns, and 18
                                // more is added per column. For example, 2 columns, widest text
                                // 100 and QuixelFactor 8 give 2*(100+4) + 1*5 + 2*18 = 249, on top
                                // of the chrome and the first button's control width.
                                _calculatedWidth += _numColumns * (maxButtonWidth + (QuixelFactor / 2));
                                // The 5 of InterColumnSpacing equals the left margin the
                                // constructor gives to every column panel after the first.
                                _calculatedWidth += (_numColumns - 1) * InterColumnSpacing;
                                _calculatedWidth += _numColumns * 18;
                                if (maxButtonWidth == 0) {
                                    double uncachedWidth = _calculatedWidth;
                                    _calculatedWidth = 0;
                                    return uncachedWidth;
                                }
                            }
                            break;

                        case MultipleChoiceStyle.Combobox:
                            // Adds onto the cached field, which is 0 here. The half QuixelFactor
                            // comes from the read-only text box metrics, not the dialog text
                            // metrics.
                            if (_dialogItemNode.ReadOnly) {
                                _calculatedWidth += ControlWidth(_readOnlyComboTextBox) + MaxOptionPromptWidth + (s_readOnlyComboTextBoxMetrics.QuixelFactor / 2);
                            }
                            else {
                                if (variable.OtherAllowed) {
                                    // The editable combo gets 28 extra and never less than 45. For
                                    // example, a control width of 6 and a prompt width of 5 give
                                    // 39, which is raised to 45.
                                    _calculatedWidth = Math.Max(ControlWidth(_editableComboBox.EditableComboBox) + MaxOptionPromptWidth + 28, 45);
                                }
                                else {
                                    // The plain combo adds only 1 beyond its control width and the
                                    // widest prompt.
                                    _calculatedWidth = ControlWidth(_comboBox) + MaxOptionPromptWidth + 1;
                                }
                            }
                            break;

                        case MultipleChoiceStyle.SingleSelList:
                        case MultipleChoiceStyle.MultipleSelList:
                            // Both list styles add 28 to the widest prompt, which is measured with
                            // the list-item metrics.
                            _calculatedWidth = ControlWidth(_listBox) + MaxOptionPromptWidth + 28;
                            break;
                    }
                }

                return _calculatedWidth;
            }
        }

        /// <summary>
        /// Builds the visual tree for the variable's Style and adds it to ControlGrid. Which fields
        /// get set depends on the style. Button styles set _buttons, _border and _numColumns. List
        /// styles set _listBox and _optionPromptList. Combobox sets _optionPromptList and one of
        /// _readOnlyComboTextBox, _editableComboBox or _comboBox. Fields for the other styles stay
        /// null, so later members branch on Style or null-check before use.
        /// </summary>
        public MultipleChoiceInputControl(DialogItemNode dialogItemNode) : base(dialogItemNode)
        {
            MultipleChoiceVariable multipleChoiceVariable = Variable<MultipleChoiceVariable>();

            // Chosen once so MaxOptionPromptWidth measures prompts with the same item style the
            // list box will use.
            _listItemMetrics = _dialogItemNode.ReadOnly ? s_listItemReadOnlyMetrics : s_listItemMetrics;

            switch (multipleChoiceVariable.Style)
            {
                case MultipleChoiceStyle.RadioButtons:
                case MultipleChoiceStyle.RadioButtonGrid:
                case MultipleChoiceStyle.Checkboxes:
                case MultipleChoiceStyle.CheckboxGrid:
                {
                    // One slot beyond the option count leaves room for the extra $00NOTA checkbox.
                    _buttons =
                        new List<ToggleButton>(_dialogItemNode.GetOptions().Count + 1);
                    _border = new Border() { Style = Application.Current.Resources["GroupBoxStyle"] as Style };
                    _border.VerticalAlignment = VerticalAlignment.Top;
                    _border.HorizontalAlignment = HorizontalAlignment.Stretch;
                    _border.BorderThickness = new Thickness(1);
                    _border.Padding = new Thickness(5);
                    // Subscribed only here, because only button styles create _border, which the
                    // handler restyles.
                    IsEnabledChanged += MultipleChoiceInputControl_IsEnabledChanged;

                    var innerStackPanel = new StackPanel();
                    innerStackPanel.VerticalAlignment = VerticalAlignment.Top;
                    innerStackPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
                    innerStackPanel.Orientation = Orientation.Vertical;

                    if ((multipleChoiceVariable.Style == MultipleChoiceStyle.RadioButtonGrid) ||
                        (multipleChoiceVariable.Style == MultipleChoiceStyle.CheckboxGrid))
                    {
                        // For CheckboxGrid with OtherAllowed, size counts the extra $00NOTA
                        // checkbox, which goes into the grid. RadioButtonGrid's other row sits
                        // below the grid, so it is not counted.
                        int size = _dialogItemNode.GetOptions().Count;
                        if (multipleChoiceVariable.OtherAllowed && (multipleChoiceVariable.Style == MultipleChoiceStyle.CheckboxGrid)) {
                            ++size;
                        }

                        // For example, 7 entries give 2 columns and 3+1 = 4 rows; 9 give 3 columns
                        // of 3 rows; 11 give 3 columns of 4 rows.
                        _numColumns = (size >= 9) ? 3 : 2;
                        var numRows = (size / _numColumns) + ((size % _numColumns > 0) ? 1 : 0);

                        var columnGrid = new Grid();
                        columnGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
                        columnGrid.VerticalAlignment = VerticalAlignment.Stretch;

                        int index = 0;
                        // Fills each column top to bottom with numRows buttons and stops once
                        // options run out. With 3 options, for example, column 0 gets 2 buttons
                        // and column 1 gets 1. Because of that stop, fewer column panels than
                        // _numColumns can be created.
                        for (int column = 0; ((index < _dialogItemNode.GetOptions().Count) && (column < _numColumns)); ++column)
                        {
                            columnGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

                            var columnStackPanel = new StackPanel();
                            columnStackPanel.VerticalAlignment = VerticalAlignment.Top;
                            columnStackPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
                            columnStackPanel.Orientation = Orientation.Vertical;
                            // Every column after the first is pushed right by 5 to separate it
                            // from its neighbour.
                            if (column > 0) {
                                columnStackPanel.Margin = new Thickness(5, 0, 0, 0);
                            }

                            for (int row = 0; ((index < _dialogItemNode.GetOptions().Count) && (row < numRows)); ++index, ++row)
                            {
                                ToggleButton button = CreateButton(
                                   multipleChoiceVariable.Style,
                                   _dialogItemNode.GetOptions()[index].Name,
                                   _dialogItemNode.GetOptions()[index].Prompt,
                                   button_Checked, button_Unchecked);
                                _buttons.Add(button);
                                columnStackPanel.Children.Add(button);
                            }
                            // Every column panel sits in row 0 of the single-row grid, and each
                            // column has an equal star share of the width.
                            columnStackPanel.SetValue(Grid.ColumnProperty, column);
                            columnStackPanel.SetValue(Grid.RowProperty, 0);
                            columnGrid.Children.Add(columnStackPanel);
                        }

                        if (multipleChoiceVariable.OtherAllowed &&
                            (multipleChoiceVariable.Style == MultipleChoiceStyle.CheckboxGrid))
                        {
                            // addColumn is true when the options filled fewer panels than
                            // _numColumns. In that case the extra checkbox gets a new panel in the
                            // last column; otherwise it is appended under the last existing
                            // column. For example, 2 options give size 3 (2 columns, 2 rows); both
                            // options land in column 0, so a second column is created. With 8
                            // options (size 9, 3 rows), the columns get 3, 3 and 2, and the extra
                            // box joins column 2.
                            bool addColumn = _numColumns > columnGrid.Children.Count;
                            int column = _numColumns - 1;
                            if (addColumn) {
                                columnGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                            }

                            StackPanel columnStackPanel;
                            if (addColumn)
                            {
                                columnStackPanel = new StackPanel();
                                columnStackPanel.VerticalAlignment = VerticalAlignment.Top;
                                columnStackPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
                                columnStackPanel.Orientation = Orientation.Vertical;
                                if (column > 0) {
                                    columnStackPanel.Margin = new Thickness(5, 0, 0, 0);
                                }
                            }
                            else {
                                columnStackPanel = columnGrid.Children[_numColumns - 1] as StackPanel;
                            }
                            // Always a checkbox with tag $00NOTA and the ui_nota prompt. Its own
                            // handlers clear the other boxes when it is checked.
                            _noneOfTheAboveButton = CreateButton(MultipleChoiceStyle.Checkboxes,
                                                                 "$00NOTA",
                                                                 GetResourceString("ui_nota"),
                                                                 _noneOfTheAboveButton_Checked,
                                                                 _noneOfTheAboveButton_Unchecked);
                            _buttons.Add(_noneOfTheAboveButton);
                            columnStackPanel.Children.Add(_noneOfTheAboveButton);

                            if (addColumn) {
                                columnStackPanel.SetValue(Grid.ColumnProperty, column);
                                columnStackPanel.SetValue(Grid.RowProperty, 0);
                                columnGrid.Children.Add(columnStackPanel);
                            }
                        }

                        innerStackPanel.Children.Add(columnGrid);
                        // RadioButtonGrid's other row (radio plus text box) goes below the column
                        // grid with a 10 top margin.
                        if (multipleChoiceVariable.OtherAllowed && (multipleChoiceVariable.Style == MultipleChoiceStyle.RadioButtonGrid))
                        {
                            columnGrid = CreateOtherGrid();
                            columnGrid.Margin = new Thickness(0, 10, 0, 0);
                            innerStackPanel.Children.Add(columnGrid);
                        }
                    }
                    else
                    {
                        // The plain styles use one column, which is what CalculatedWidth
                        // multiplies by.
                        _numColumns = 1;
                        for (int index = 0; index < _dialogItemNode.GetOptions().Count; ++index)
                        {
                            ToggleButton button =
                               CreateButton(multipleChoiceVariable.Style,
                                            _dialogItemNode.GetOptions()[index].Name,
                                            _dialogItemNode.GetOptions()[index].Prompt,
                                            button_Checked, button_Unchecked);
                            _buttons.Add(button);
                            innerStackPanel.Children.Add(button);
                        }

                        // RadioButtons gets an other row whose radio is not added to _buttons.
                        // Checkboxes gets the $00NOTA checkbox as the last entry of _buttons.
                        if (multipleChoiceVariable.OtherAllowed) {
                            if (multipleChoiceVariable.Style == MultipleChoiceStyle.RadioButtons) {
                                // CreateOtherGrid sets _otherButton and _otherTextBox as side
                                // effects.
                                innerStackPanel.Children.Add(CreateOtherGrid());
                            }
                            else
                            {
                                _noneOfTheAboveButton = CreateButton(MultipleChoiceStyle.Checkboxes,
                                                                     "$00NOTA",
                                                                     GetResourceString("ui_nota"),
                                                                     _noneOfTheAboveButton_Checked,
                                                                     _noneOfTheAboveButton_Unchecked);
                                _buttons.Add(_noneOfTheAboveButton);
                                innerStackPanel.Children.Add(_noneOfTheAboveButton);
                            }
                        }
                    }

                    _border.Child = innerStackPanel;
                    ControlGrid.Children.Add(_border);
                    break;
                }

                case MultipleChoiceStyle.SingleSelList:
                case MultipleChoiceStyle.MultipleSelList:
                {
                    var grid = new Grid();
                    int row = 0;

                    // SingleSelList with OtherAllowed places a free-text box in row 0 above the
                    // list. Typing in it also searches the list (see _otherTextBox_TextChanged).
                    if (multipleChoiceVariable.Style == MultipleChoiceStyle.SingleSelList && multipleChoiceVariable.OtherAllowed)
                    {
                        grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                        _otherTextBox = new TextBox { Style = Application.Current.Resources[_dialogItemNode.ReadOnly ? "MultipleChoiceTextBoxReadOnlyStyle" : "MultipleChoiceTextBoxInputStyle"] as Style };
                        // Only this text box is wired to TextChanged. The one from CreateOtherGrid
                        // is not.
                        _otherTextBox.TextChanged += _otherTextBox_TextChanged;
                        _otherTextBox.SetValue(Grid.ColumnProperty, 0);
                        _otherTextBox.SetValue(Grid.RowProperty, row++);
                        grid.Children.Add(_otherTextBox);
                    }

                    // Single selection for SingleSelList, extended selection for MultipleSelList. The
                    // answer-handling code relies on this split.
                    var listSelectionMode = (multipleChoiceVariable.Style == MultipleChoiceStyle.SingleSelList) ? SelectionMode.Single : SelectionMode.Extended;

                    // The list shows these OptionPrompt items through DisplayMemberPath "Prompt".
                    // For MultipleSelList with OtherAllowed, a $00NOTA item is appended, so it is
                    // always the last entry.
                    _optionPromptList =
                        _dialogItemNode.GetOptions().Select(option => OptionPrompt.ToOptionPrompt(option)).ToList();
                    if ((listSelectionMode != SelectionMode.Single) && multipleChoiceVariable.OtherAllowed)
                    {
                        _optionPromptList.Add(new OptionPrompt("$00NOTA", GetResourceString("ui_nota")));
                    }

                    _listBox = new MultChoiceListBox();
                    _listBox.Style = Application.Current.Resources[_dialogItemNode.ReadOnly ? "MultipleChoiceListBoxReadOnlyStyle" : "MultipleChoiceListBoxInputStyle"] as Style;
                    _listBox.ItemContainerStyle = Application.Current.Resources[_dialogItemNode.ReadOnly ? "MultipleChoiceListBoxItemReadOnlyStyle" : "MultipleChoiceListBoxItemStyle"] as Style;
                    _listBox.SelectionMode = listSelectionMode;
                    _listBox.DisplayMemberPath = "Prompt";
                    _listBox.ItemsSource = _optionPromptList;
                    _listBox.SelectionChanged += _listBox_SelectionChanged;
                    // The list box height is reset on each layout pass to show up to four rows
                    // (see _listBox_LayoutUpdated).
                    _listBox.LayoutUpdated += _listBox_LayoutUpdated;
                    // Wheel scrolling is replaced by a fixed step of one item's share (see
                    // _listBox_MouseWheel).
                    _listBox.MouseWheel += _listBox_MouseWheel;
                    grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                    _listBox.SetValue(Grid.ColumnProperty, 0);
                    _listBox.SetValue(Grid.RowProperty, row);
                    grid.Children.Add(_listBox);

                    ControlGrid.Children.Add(grid);
                    break;
                }

                case MultipleChoiceStyle.Combobox:
                    // The read-only case only needs the prompts for width measuring. The editable
                    // and plain combos also use them as their item source.
                    _optionPromptList = _dialogItemNode.GetOptions().Select(option => OptionPrompt.ToOptionPrompt(option)).ToList();
                    if (_dialogItemNode.ReadOnly) {
                        _readOnlyComboTextBox = new TextBox() {
                            Style = Application.Current.Resources["MultipleChoiceTextBoxReadOnlyStyle"] as Style
                        };
                        ControlGrid.Children.Add(_readOnlyComboTextBox);
                    }
                    else {
                        // With OtherAllowed, the editable combo lets the typed text stand as an
                        // answer, which SaveControlAnswer picks up.
                        if (multipleChoiceVariable.OtherAllowed) {
                            _editableComboBox = new MultChoiceEditableComboBoxControl();
                            _editableComboBox.ItemsSource = _optionPromptList;
                            _editableComboBox.SelectionChanged += _editableComboBox_SelectionChanged;
                            ControlGrid.Children.Add(_editableComboBox);
                        }
                        else {
                            _comboBox = new MultChoiceComboBox() {
                                Style = Application.Current.Resources["MultipleChoiceComboBoxInputStyle"] as Style,
                                ItemContainerStyle = Application.Current.Resources["MultipleChoiceComboBoxItemStyle"] as Style,
                                DisplayMemberPath = "Prompt",
                                ItemsSource = _optionPromptList
                            };
                            _comboBox.SelectionChanged += _comboBox_SelectionChanged;
                            ControlGrid.Children.Add(_comboBox);
                        }
                    }
                    break;
            }
            // Computed after the controls exist, and read by HasResource.
            _hasOptionResource = (_dialogItemNode.GetOptions().FirstOrDefault(option => option.Resource != null) != null);
        }

        /// <summary>
        /// Sets the list box height to show at most four rows, using the rendered height of the
        /// first item container. Nothing happens until that container has been generated. For
        /// example, rows 20 high with 6 items give 4*20 = 80 plus the vertical margin, border and
        /// padding; with 2 items they give 40 plus the same.
        /// </summary>
        private void _listBox_LayoutUpdated(object sender, System.EventArgs e)
        {
            if (_listBox.Items.Count > 0) {
                var container = _listBox.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
                if (container != null) {
                    double height = _listBox.Margin.Top + _listBox.BorderThickness.Top + _listBox.Padding.Top + container.ActualHeight * Math.Min(_optionPromptList.Count, 4) +
                                        _listBox.Padding.Bottom + _listBox.BorderThickness.Bottom + _listBox.Margin.Bottom;
                    // Adds 18 so a visible horizontal scrollbar does not cover the last row.
                    if (_listBox.ScrollViewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible) {
                        height += 18;
                    }
                    _listBox.Height = height;
                }
            }
        }

        /// <summary>
        /// Creates one option button with its option name in Tag and its prompt rendered into a
        /// wrapping TextBlock. The handlers, SetFocus, FocusOptionName and SetControlAnswer all
        /// look buttons up by that Tag. Radio buttons share a single group name per control, so
        /// they exclude each other, including the other radio from CreateOtherGrid, without
        /// interacting with other controls' radios.
        /// </summary>
        private ToggleButton CreateButton(MultipleChoiceStyle style, string optionName, string optionPrompt,
                                          RoutedEventHandler buttonCheckedHandler, RoutedEventHandler buttonUncheckedHandler)
        {
            ToggleButton button;
            if ((style == MultipleChoiceStyle.RadioButtons) ||
                (style == MultipleChoiceStyle.RadioButtonGrid))
            {
                button = new RadioButton();
                // The group name is a GUID generated on first use and reused for every later radio
                // of this control.
                if (string.IsNullOrEmpty(_groupName))
                    _groupName = System.Guid.NewGuid().ToString();
                (button as RadioButton).GroupName = _groupName;
            }
            else {
                button = new CheckBox();
            }

            button.Style = Application.Current.Resources[_dialogItemNode.ReadOnly ? "MultipleChoiceButtonReadOnlyStyle" : "MultipleChoiceButtonInputStyle"] as Style;
            button.Tag = optionName;
            button.Checked += buttonCheckedHandler;
            button.Unchecked += buttonUncheckedHandler;
            button.GotFocus += button_GotFocus;

            var textBlock = new TextBlock() {
                Style = Application.Current.Resources["DialogTextStyle"] as Style,
                VerticalAlignment = VerticalAlignment.Top,
                TextWrapping = TextWrapping.Wrap
            };
            // The prompt passes through FixAmpersands and then the dot-code parser, which writes
            // formatted runs into the TextBlock in black.
            DialogControl.DotCodeParser.Parse(new StringParserSource(InterviewNode.FixAmpersands(optionPrompt, false)),
                                new TextBlockFormatter(textBlock, textBlock.FontSize, Colors.Black, false), false);
            button.Content = textBlock;

            return button;
        }

        /// <summary>
        /// Builds the other row: an auto-width column for the other radio and a star column for its
        /// text box. The tags $00OTHER and $00OTHERINPUT are what FocusOptionName returns and
        /// SetFocus accepts.
        /// </summary>
        private Grid CreateOtherGrid()
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

            // Created as a RadioButtons button so it joins the same group as the option radios.
            // Checking it therefore unchecks them.
            _otherButton = CreateButton(MultipleChoiceStyle.RadioButtons,
                                        "$00OTHER", GetResourceString("ui_other"),
                                        _otherButton_Checked, _otherButton_Unchecked);
            _otherButton.VerticalAlignment = VerticalAlignment.Center;
            _otherButton.SetValue(Grid.ColumnProperty, 0);
            _otherButton.SetValue(Grid.RowProperty, 0);
            grid.Children.Add(_otherButton);

            _otherTextBox = new TextBox() {
                Style = Application.Current.Resources[_dialogItemNode.ReadOnly ? "MultipleChoiceTextBoxReadOnlyStyle" : "MultipleChoiceTextBoxInputStyle"] as Style,
                Tag = "$00OTHERINPUT",
                Margin = new Thickness(5, 0, 0, 0),
            };
            _otherTextBox.SetValue(Grid.ColumnProperty, 1);
            _otherTextBox.SetValue(Grid.RowProperty, 0);
            grid.Children.Add(_otherTextBox);

            return grid;
        }

        /// <summary>
        /// Ignored while SetControlAnswer runs. For radios, the answer becomes the single tag of
        /// the checked radio. For checkboxes, the $00NOTA box is first cleared, and the answer
        /// becomes the tags of all checked buttons in _buttons order. For example, checking A and
        /// then C gives ["A","C"].
        /// </summary>
        private void button_Checked(object sender, RoutedEventArgs e)
        {
            if (!_inUpdateControlAnswer)
            {
                MultipleChoiceVariable multipleChoiceVariable = Variable<MultipleChoiceVariable>();
                switch (multipleChoiceVariable.Style)
                {
                    case MultipleChoiceStyle.RadioButtons:
                    case MultipleChoiceStyle.RadioButtonGrid:
                        // Uses the event's original source, so the tag comes from the radio that
                        // was actually checked.
                        _dialogItemNode.ListAnswer = new[] { (e.OriginalSource as RadioButton).Tag as string };
                        break;

                    case MultipleChoiceStyle.Checkboxes:
                    case MultipleChoiceStyle.CheckboxGrid:
                        if (multipleChoiceVariable.OtherAllowed) {
                            // _inCheckedButton stops _noneOfTheAboveButton_Unchecked from clearing
                            // the answer, which the next step rebuilds anyway.
                            _inCheckedButton = true;
                            _noneOfTheAboveButton.IsChecked = false;
                            _inCheckedButton = false;
                        }
                        _dialogItemNode.ListAnswer = _buttons
                                .Where(button => button.IsChecked == true)
                                .Select(button => button.Tag as string)
                                .ToArray();
                        break;
                }
            }
        }

        /// <summary>
        /// Only checkboxes rebuild the answer on uncheck; a radio's answer comes from the Checked
        /// event of the newly chosen radio. Unchecking the last box leaves an empty array, not
        /// null.
        /// </summary>
        private void button_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!_inUpdateControlAnswer)
            {
                MultipleChoiceVariable multipleChoiceVariable = Variable<MultipleChoiceVariable>();
                switch (multipleChoiceVariable.Style)
                {
                    case MultipleChoiceStyle.Checkboxes:
                    case MultipleChoiceStyle.CheckboxGrid:
                        // Skipped while _noneOfTheAboveButton_Checked clears the other boxes, so
                        // it can write its own answer once at the end.
                        if (!_inCheckedNoneOfTheAbove) {
                            _dialogItemNode.ListAnswer = _buttons
                                .Where(button => button.IsChecked == true)
                                .Select(button => button.Tag as string)
                                .ToArray();
                        }
                        break;
                }
            }
        }

        private void _otherButton_Checked(object sender, RoutedEventArgs e) {
            if (!_inUpdateControlAnswer) {
                // A null Text is turned into an empty string, so the answer is always a
                // one-element array.
                string text = string.IsNullOrEmpty(_otherTextBox.Text) ? string.Empty : _otherTextBox.Text;
                _dialogItemNode.ListAnswer = new[] { text };
            }
        }

        /// <summary>
        /// Choosing any other radio empties the other text, so stale free text is not saved later
        /// by SaveControlAnswer.
        /// </summary>
        private void _otherButton_Unchecked(object sender, RoutedEventArgs e) {
            if (!_inUpdateControlAnswer) {
                _otherTextBox.Text = string.Empty;
            }
        }

        /// <summary>
        /// Unchecks every other box with _inCheckedNoneOfTheAbove raised, so their Unchecked
        /// handler does not rebuild the answer. The answer is then set to the literal "None of the
        /// Above", not the $00NOTA tag; SetControlAnswer maps that literal back to this box.
        /// </summary>
        private void _noneOfTheAboveButton_Checked(object sender, RoutedEventArgs e) {
            if (!_inUpdateControlAnswer) {
                _inCheckedNoneOfTheAbove = true;
                foreach (var button in _buttons) {
                    if (!button.Tag.Equals("$00NOTA")) {
                        button.IsChecked = false;
                    }
                }
                _inCheckedNoneOfTheAbove = false;
                _dialogItemNode.ListAnswer = new[] { "None of the Above" };
            }
        }

        /// <summary>
        /// A user uncheck clears the answer to null. It is skipped when button_Checked clears this
        /// box, because that handler rebuilds the answer from the remaining boxes.
        /// </summary>
        private void _noneOfTheAboveButton_Unchecked(object sender, RoutedEventArgs e) {
            if (!_inUpdateControlAnswer && !_inCheckedButton) {
                _dialogItemNode.ListAnswer = null;
            }
        }

        /// <summary>
        /// Moving focus onto a button makes its option the resource option. Names without a
        /// resource fall back as SetResourceOptionName describes.
        /// </summary>
        private void button_GotFocus(object sender, RoutedEventArgs e)
        {
            SetResourceOptionName((sender as ToggleButton).Tag as string);
        }

        /// <summary>
        /// Returns the index of the first prompt that starts with the other text box text, compared
        /// in upper case. Returns 0 when there is no text box, the text is empty, or nothing
        /// matches, so 0 also stands for no match. For example, "ap" against
        /// ["Banana","Apple","Apricot"] gives 1.
        /// </summary>
        private int GetMatchingListBoxIndex()
        {
            int index = 0;
            var searchTextBoxText = (_otherTextBox != null) ? _otherTextBox.Text.ToUpper() : string.Empty;
            if (!string.IsNullOrEmpty(searchTextBoxText))
            {
                for (int i = 0; i < _optionPromptList.Count; ++i) {
                    var item = _optionPromptList[i];
                    var prompt = item.Prompt.ToUpper();
                    if (prompt.StartsWith(searchTextBoxText)) {
                        index = i;
                        break;
                    }
                }
            }
            return index;
        }

        /// <summary>
        /// Sets the other text from code and marks the next TextChanged as internal, so it does not
        /// trigger the list search. When the text is already equal, no TextChanged fires, so the
        /// flags are left unset rather than lingering.
        /// </summary>
        private void SetOtherTextBoxInternal(string s, bool needFocus)
        {
            if (_otherTextBox.Text != s)  {
                _ignoreNextTextChange = true;
                _ignoreNextTextChangeAndNeedFocus = needFocus;
                _otherTextBox.Text = s;
            }
        }

        private void _otherTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Internal change: select the whole text, and if requested also focus the box and
            // bring it into view.
            if (_ignoreNextTextChange)
            {
                _ignoreNextTextChange = false;
                _otherTextBox.SelectAll();
                if (_ignoreNextTextChangeAndNeedFocus) {
                    _ignoreNextTextChangeAndNeedFocus = false;
                    _otherTextBox.Focus();
                    DialogControl.ScrollIntoView(_otherTextBox);
                }
            }
            else if (!_inUpdateControlAnswer)
            {
                // User typing: find the best prefix match, clear the current selection, and defer
                // the scroll and exact-match selection to the dispatcher.
                var index = GetMatchingListBoxIndex();
                // Clearing the selection makes _listBox_SelectionChanged set the answer to null.
                // Typed text then becomes an answer only through an exact match below or through
                // SaveControlAnswer.
                _listBox.SelectedItem = null;
                Dispatcher.BeginInvoke(() =>
                {
                    // Scroll to the list item that best matches the text entered in the other option text box, and select it on an exact match
                    var scrollHeight = ((index > 0) && (_listBox.Items.Count > 0)) ? _listBox.ScrollViewer.ExtentHeight / _listBox.Items.Count : 0;
                    _listBox.ScrollViewer.ScrollToVerticalOffset(scrollHeight * index);
                    // Only exact, case-sensitive equality selects the item; the selection handler
                    // then writes the same prompt back, which changes nothing. With no match,
                    // index is 0 and the first prompt is compared.
                    if (_otherTextBox.Text == _optionPromptList[index].Prompt)
                        _listBox.SelectedIndex = index;
                });
            }
        }

        /// <summary>
        /// Ignored while SetControlAnswer runs. SingleSelList copies the selected prompt into the
        /// other text box, with focus, and answers with its name. MultipleSelList answers with the
        /// selected names, or with the "None of the Above" literal when only $00NOTA is selected.
        /// An empty selection sets the answer to null.
        /// </summary>
        private void _listBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_inUpdateControlAnswer)
            {
                var i = _listBox.SelectedItems;
                if ((i != null) && (i.Count > 0)) {
                    var multipleChoiceVariable = Variable<MultipleChoiceVariable>();
                    if (multipleChoiceVariable.Style == MultipleChoiceStyle.SingleSelList) {
                        if (multipleChoiceVariable.OtherAllowed) {
                            SetOtherTextBoxInternal((i[0] as OptionPrompt).Prompt, true);
                        }
                        _dialogItemNode.ListAnswer = new[] { (i[0] as OptionPrompt).Name };
                    }
                    else {
                        if (multipleChoiceVariable.OtherAllowed &&
                            (i.Count == 1) &&
                            ((i[0] as OptionPrompt).Name == "$00NOTA")) {
                            _dialogItemNode.ListAnswer = new[] { "None of the Above" };
                        }
                        else {
                            var count = i.Count;
                            // When $00NOTA is selected along with other items, it is dropped from
                            // the selection. For example, selecting A, then $00NOTA, then B leaves
                            // A and B.
                            var notaItem = i.Cast<OptionPrompt>().FirstOrDefault(o => o.Name == "$00NOTA");
                            if ((count > 1) && (notaItem != null)) {
                                // If none of the above is among the selected items, remove it since there now must be at least 2 items in the list
                                _listBox.SelectedItems.Remove(notaItem);
                                --count;
                            }
                            var array = new string[count];
                            // Names are taken in SelectedItems order.
                            for (int index = 0; index < count; ++index) {
                                array[index] = (i[index] as OptionPrompt).Name;
                            }
                            _dialogItemNode.ListAnswer = array;
                        }

                    }
                }
                else {
                    _dialogItemNode.ListAnswer = null;
                }

                // The resource option follows the first selected item. An empty selection leaves
                // it unchanged.
                var option = _listBox.SelectedItem as OptionPrompt;
                if (option != null) {
                    SetResourceOptionName(option.Name);
                }
            }
        }

        /// <summary>
        /// Replaces wheel scrolling with a step of ScrollableHeight divided by the item count per
        /// event, in the direction of the delta and ignoring its size. For example, a scrollable
        /// height of 120 with 6 items moves 20 per event; a positive delta scrolls up. The event is
        /// marked handled so it does not scroll the dialog as well.
        /// </summary>
        private void _listBox_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (!_inUpdateControlAnswer && (_listBox.Items.Count > 1) && (_listBox.ScrollViewer.ScrollableHeight > 0)) {
                var scrollHeight = _listBox.ScrollViewer.ScrollableHeight / _listBox.Items.Count;
                _listBox.ScrollViewer.ScrollToVerticalOffset(_listBox.ScrollViewer.VerticalOffset - (System.Math.Sign(e.Delta) * scrollHeight));
                e.Handled = true;
            }
        }

        /// <summary>
        /// A picked option becomes the answer and the resource option. No selection clears both.
        /// Typed text that matches no option is saved only by SaveControlAnswer.
        /// </summary>
        private void _editableComboBox_SelectionChanged(object sender, System.EventArgs e)
        {
            if (!_inUpdateControlAnswer) {
                if (_editableComboBox.SelectedOption != null) {
                    _dialogItemNode.ListAnswer = new[] { _editableComboBox.SelectedOption.Name };
                    SetResourceOptionName(_editableComboBox.SelectedOption.Name);
                }
                else {
                    _dialogItemNode.ListAnswer = null;
                    SetResourceOptionName(null);
                }
            }
        }

        /// <summary>
        /// Same as the editable combo handler, reading the OptionPrompt from SelectedItem.
        /// </summary>
        private void _comboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_inUpdateControlAnswer) {
                if (_comboBox.SelectedItem != null) {
                    _dialogItemNode.ListAnswer = new[] { (_comboBox.SelectedItem as OptionPrompt).Name };
                    SetResourceOptionName((_comboBox.SelectedItem as OptionPrompt).Name);
                }
                else {
                    _dialogItemNode.ListAnswer = null;
                    SetResourceOptionName(null);
                }
            }
        }

        /// <summary>
        /// Pushes ListAnswer into the controls with _inUpdateControlAnswer raised, so the handlers
        /// fired by these changes do not rewrite the answer. A null or empty ListAnswer is treated
        /// as no answer and clears the controls.
        /// </summary>
        protected override void SetControlAnswer()
        {
            _inUpdateControlAnswer = true;
            var choices = _dialogItemNode.ListAnswer;
            List<string> choicesList = null;
            if ((choices != null) && (choices.Length > 0)) {
                choicesList = new List<string>(choices);
            }
            var multipleChoiceVariable = Variable<MultipleChoiceVariable>();

            switch (multipleChoiceVariable.Style)
            {
                case MultipleChoiceStyle.RadioButtons:
                case MultipleChoiceStyle.RadioButtonGrid:
                {
                    if (choicesList != null) {
                        // When any answer entry names an option, the radio whose tag equals the
                        // first entry is checked, and the other text is emptied.
                        if (_dialogItemNode.GetOptions().FirstOrDefault(option => (choicesList.Contains(option.Name))) != null) {
                            _buttons.First(button => button.Tag.Equals(choicesList[0])).IsChecked = true;
                            if (multipleChoiceVariable.OtherAllowed) {
                                _otherTextBox.Text = string.Empty;
                            }
                        }
                        else if (multipleChoiceVariable.OtherAllowed) {
                            // Answer is something other than one of the choices, so select 'other' and display
                            _otherButton.IsChecked = true;
                            _otherTextBox.Text = choicesList[0];
                        }
                        else {
                            // Without OtherAllowed, an answer that names no option is shown as no
                            // answer.
                            choicesList = null;
                       }
                    }
                    if (choicesList == null) {
                        foreach (var button in _buttons) {
                            button.IsChecked = false;
                        }
                        if (multipleChoiceVariable.OtherAllowed) {
                            _otherButton.IsChecked = false;
                            _otherTextBox.Text = string.Empty;
                        }
                    }
                    break;
                }

                case MultipleChoiceStyle.Checkboxes:
                case MultipleChoiceStyle.CheckboxGrid:
                {
                    if (choicesList != null) {
                        // Each box is checked exactly when its tag is in the answer. With
                        // OtherAllowed, the $00NOTA box is then forced off, because real options
                        // matched.
                        if (_dialogItemNode.GetOptions().FirstOrDefault(option => (choicesList.Contains(option.Name))) != null) {
                            foreach (var button in _buttons) {
                                button.IsChecked = choicesList.Contains(button.Tag as string);
                            }
                            if (multipleChoiceVariable.OtherAllowed) {
                                _buttons.First(button => button.Tag.Equals("$00NOTA")).IsChecked = false;
                            }
                        }
                        else if (multipleChoiceVariable.OtherAllowed) {
                            // The "None of the Above" literal written by the $00NOTA handlers maps
                            // back to checking only that box.
                            if (choicesList[0] == "None of the Above") {
                                foreach (var button in _buttons) {
                                    button.IsChecked = button.Tag.Equals("$00NOTA");
                                }
                            }
                            else {
                                // Free text has no place among checkboxes, so it is shown as no
                                // answer.
                                choicesList = null;
                            }
                        }
                        else {
                            choicesList = null;
                        }
                    }
                    if (choicesList == null) {
                        foreach (var button in _buttons) {
                            button.IsChecked = false;
                        }
                    }
                    break;
                }

                case MultipleChoiceStyle.Combobox:
                {
                    if (_dialogItemNode.ReadOnly) {
                        // The read-only combo shows the first answer entry as stored, without
                        // mapping it to a prompt.
                        _readOnlyComboTextBox.Text = ((choicesList != null) && (choicesList.Count > 0)) ? choicesList[0] : string.Empty;
                    }
                    else if (multipleChoiceVariable.OtherAllowed) {
                        if (choicesList != null) {
                            Option option = _dialogItemNode.GetOptions().FirstOrDefault(o => choicesList.Contains(o.Name));
                            if (option != null) {
                                // A known option is selected through a fresh OptionPrompt. An
                                // unknown first entry is shown as typed text.
                                _editableComboBox.SelectedOption = OptionPrompt.ToOptionPrompt(option);
                            }
                            else {
                                _editableComboBox.Text = choicesList[0];
                            }
                        }
                        else {
                            _editableComboBox.Text = null;
                        }
                    }
                    else {
                        if (choicesList != null) {
                            var option = _dialogItemNode.GetOptions().FirstOrDefault(o => choicesList.Contains(o.Name));
                            if (option != null) {
                                // An answer that names no option clears the selection, the same as
                                // no answer.
                                _comboBox.SelectedItem = OptionPrompt.ToOptionPrompt(option);
                            }
                            else {
                                _comboBox.SelectedItem = null;
                            }
                        }
                        else {
                            _comboBox.SelectedItem = null;
                        }
                    }

                    break;
                }

                case MultipleChoiceStyle.SingleSelList:
                {
                    if (choicesList != null) {
                        Option option = _dialogItemNode.GetOptions().FirstOrDefault(o => choicesList.Contains(o.Name));
                        // The list selection and the other text box are kept in step. The text
                        // shows the matched option's prompt or, failing that, the raw first entry.
                        // Focus is not moved here.
                        _listBox.SelectedItem = (option != null) ? OptionPrompt.ToOptionPrompt(option) : null;
                        if (multipleChoiceVariable.OtherAllowed)
                        {
                            SetOtherTextBoxInternal((option != null) ? OptionPrompt.ToOptionPrompt(option).Prompt : choicesList[0], false);
                        }
                    }
                    else {
                        _listBox.SelectedItem = null;
                        if (multipleChoiceVariable.OtherAllowed) {
                            SetOtherTextBoxInternal(string.Empty, false);
                        }
                    }
                    break;
                }

                case MultipleChoiceStyle.MultipleSelList:
                {
                    if (choicesList != null) {
                        // Collects the matched options in option order and adds the $00NOTA item
                        // when the literal is present. It then replaces the whole selection with
                        // them.
                        var vals = _dialogItemNode.GetOptions().Where(o => choicesList.Contains(o.Name)).Select(o => OptionPrompt.ToOptionPrompt(o)).ToList();
                        if (multipleChoiceVariable.OtherAllowed && choicesList.Contains("None of the Above")) {
                            vals.Add(new OptionPrompt("$00NOTA", GetResourceString("ui_nota")));
                        }
                        _listBox.SelectedItems.Clear();
                        foreach (var val in vals) {
                            _listBox.SelectedItems.Add(val);
                        }
                    }
                    else {
                        _listBox.SelectedItems.Clear();
                    }

                    break;
                }
            }

            _inUpdateControlAnswer = false;
        }

        /// <summary>
        /// Only button styles subscribe, so _border exists here. The border's look follows the
        /// enabled state.
        /// </summary>
        private void MultipleChoiceInputControl_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ShowBorderEnabled(_border, IsEnabled);
        }

        /// <summary>
        /// Moves keyboard focus to the element named by optionName and scrolls it into view. The
        /// names are option tags or the $00OTHER and $00OTHERINPUT tags, matching what
        /// FocusOptionName returns. Styles not listed do nothing.
        /// </summary>
        protected override void SetFocus(string optionName)
        {
            var multipleChoiceVariable = Variable<MultipleChoiceVariable>();

            switch (multipleChoiceVariable.Style)
            {
                default:
                    return;

                case MultipleChoiceStyle.RadioButtons:
                case MultipleChoiceStyle.RadioButtonGrid:
                {
                    // Option radios are found by tag. The other radio and its text box are not in
                    // _buttons, so they are matched by their fixed names below.
                    var button = _buttons.FirstOrDefault(b => (b.Tag as string == optionName));
                    if (button != null) {
                        button.Focus();
                        DialogControl.ScrollIntoView(button);
                    }
                    else if (multipleChoiceVariable.OtherAllowed) {
                        if (optionName == "$00OTHER") {
                            _otherButton.Focus();
                            DialogControl.ScrollIntoView(_otherButton);
                        }
                        else if (optionName == "$00OTHERINPUT") {
                            _otherTextBox.Focus();
                            DialogControl.ScrollIntoView(_otherTextBox);
                        }
                    }
                    break;
                }

                case MultipleChoiceStyle.Checkboxes:
                case MultipleChoiceStyle.CheckboxGrid:
                {
                    // The $00NOTA checkbox is in _buttons, so its tag is found here like any
                    // option.
                    var button = _buttons.FirstOrDefault(b => (b.Tag as string == optionName));
                    if (button != null) {
                        button.Focus();
                        DialogControl.ScrollIntoView(button);
                    }

                    break;
                }

                case MultipleChoiceStyle.SingleSelList:
                {
                    if (multipleChoiceVariable.OtherAllowed) {
                        _otherTextBox.Focus();
                        DialogControl.ScrollIntoView(_otherTextBox);
                    }
                    else {
                        _listBox.Focus();
                    }
                    // Runs after the text box scroll, so the list box ends up in view as well.
                    DialogControl.ScrollIntoView(_listBox);
                    break;
                }

                case MultipleChoiceStyle.MultipleSelList:
                {
                    _listBox.Focus();
                    DialogControl.ScrollIntoView(_listBox);
                    break;
                }

                case MultipleChoiceStyle.Combobox:
                {
                    if (_dialogItemNode.ReadOnly) {
                        _readOnlyComboTextBox.Focus();
                        DialogControl.ScrollIntoView(_readOnlyComboTextBox);
                    }
                    else if (multipleChoiceVariable.OtherAllowed) {
                        _editableComboBox.Focus();
                        DialogControl.ScrollIntoView(_editableComboBox);
                    }
                    else {
                        _comboBox.Focus();
                        DialogControl.ScrollIntoView(_comboBox);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Commits typed text that the event handlers do not write. For radios, non-empty other
        /// text checks the other radio and becomes the answer. For SingleSelList and an editable
        /// combo, text that equals no option prompt becomes the answer, or null when empty. Text
        /// that matches a prompt leaves the answer the selection handlers already set.
        /// </summary>
        protected override void SaveControlAnswer()
        {
            var multipleChoiceVariable = Variable<MultipleChoiceVariable>();
            switch (multipleChoiceVariable.Style)
            {
                default:
                    return;

                case MultipleChoiceStyle.RadioButtons:
                case MultipleChoiceStyle.RadioButtonGrid:
                    if (multipleChoiceVariable.OtherAllowed && !string.IsNullOrEmpty(_otherTextBox.Text)) {
                        _otherButton.IsChecked = true;
                        _dialogItemNode.ListAnswer = new[] { _otherTextBox.Text };
                    }
                    break;

                case MultipleChoiceStyle.SingleSelList:
                    if (multipleChoiceVariable.OtherAllowed) {
                        // Compares the text with each option's prompt. When none matches, the list
                        // selection is cleared so it cannot disagree with the typed answer.
                        var option = _dialogItemNode.GetOptions().FirstOrDefault(opt => OptionPrompt.ToOptionPrompt(opt).Prompt == _otherTextBox.Text);
                        if (option == null) {
                            _dialogItemNode.ListAnswer = string.IsNullOrEmpty(_otherTextBox.Text) ? null : new[] { _otherTextBox.Text };
                            _listBox.SelectedItem = null;
                        }
                    }
                    break;

                case MultipleChoiceStyle.Combobox:
                    if (multipleChoiceVariable.OtherAllowed) {
                        // Compares against the Option's own Prompt, without converting to an
                        // OptionPrompt.
                        var option = _dialogItemNode.GetOptions().FirstOrDefault(opt => opt.Prompt == _editableComboBox.Text);
                        if (option == null) {
                            _dialogItemNode.ListAnswer = string.IsNullOrEmpty(_editableComboBox.Text) ? null : new[] { _editableComboBox.Text };
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Stores the flag. When it turns true, the local IsEnabled values on the buttons and the
        /// list box are cleared so they fall back to inherited or styled values. Turning it false
        /// changes nothing else. The null checks cover styles that never create these controls.
        /// </summary>
        protected override bool IsReadOnly {
            get { return _isReadOnly; }
            set {
                if (value != _isReadOnly) {
                    if (value) {
                        if (_buttons != null) {
                            foreach (var button in _buttons) {
                                button.ClearValue(IsEnabledProperty);
                            }
                        }
                        if (_listBox != null) {
                            _listBox.ClearValue(IsEnabledProperty);
                        }
                    }
                    _isReadOnly = value;
                }
            }
        }

        /// <summary>
        /// Reports the focused option as a tag string that SetFocus accepts. For radio styles, the
        /// other radio and its text box are recognised by their tags. For checkbox styles, only a
        /// CheckBox found in _buttons counts. In every other case the result is an empty string.
        /// </summary>
        protected override string FocusOptionName {
            get {
                var multipleChoiceVariable = Variable<MultipleChoiceVariable>();
                switch (multipleChoiceVariable.Style) {
                    case MultipleChoiceStyle.RadioButtons:
                    case MultipleChoiceStyle.RadioButtonGrid:
                        var control = FocusManager.GetFocusedElement() as Control;
                        if ((control != null) && (control.Tag != null)) {
                            if (multipleChoiceVariable.OtherAllowed) {
                                if ((control is RadioButton) && (control.Tag.Equals(_otherButton.Tag)))
                                    return "$00OTHER";
                                if ((control is System.Windows.Controls.TextBox) && (control.Tag.Equals(_otherTextBox.Tag)))
                                    return "$00OTHERINPUT";
                            }
                            if (control is RadioButton) {
                                var radioButton = _buttons.FirstOrDefault(b => (control.Tag.Equals(b.Tag)));
                                if (radioButton != null)
                                    return radioButton.Tag as string;
                            }
                        }
                        return string.Empty;

                    case MultipleChoiceStyle.Checkboxes:
                    case MultipleChoiceStyle.CheckboxGrid:
                        var control2 = FocusManager.GetFocusedElement() as Control;
                        if ((control2 != null) && (control2.Tag != null) && (control2 is CheckBox)) {
                            var button = _buttons.FirstOrDefault(b => (control2.Tag.Equals(b.Tag)));
                            if (button != null)
                                return button.Tag as string;
                        }
                        return string.Empty;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// After the base clears the answer, this also empties the free-text parts, which are not
        /// driven by the option selection.
        /// </summary>
        protected override void ClearAnswer()
        {
            base.ClearAnswer();

            if (_otherTextBox != null) {
                _otherTextBox.Text = string.Empty;
            }

            if (_editableComboBox != null) {
                _editableComboBox.Text = null;
            }
        }

        /// <summary>
        /// Arrow keys move the radio selection with wrap-around, and Up and Down step through lists
        /// without wrapping. base.OnKeyDown runs in every case, including when the key was handled
        /// here.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if ((e.Key == Key.Left) || (e.Key == Key.Up) || (e.Key == Key.Right) || (e.Key == Key.Down)) {
                var multipleChoiceVariable = Variable<MultipleChoiceVariable>();
                if ((multipleChoiceVariable.Style == MultipleChoiceStyle.RadioButtons) ||
                    (multipleChoiceVariable.Style == MultipleChoiceStyle.RadioButtonGrid)) {
                    // choices holds the names to focus and values holds the answers to store, in
                    // parallel. The other radio is added last, and its answer is the current other
                    // text.
                    var choices = _dialogItemNode.GetOptions().Select(option => option.Name).ToList();
                    var values = new List<string>(choices);
                    if (multipleChoiceVariable.OtherAllowed) {
                        choices.Add("$00OTHER");
                        values.Add(_otherTextBox.Text);
                    }
                    int index = -1;
                    // The other radio is not in _buttons, so it is checked separately and mapped
                    // to the last index.
                    var button = _buttons.FirstOrDefault(b => object.ReferenceEquals(b, FocusManager.GetFocusedElement()));
                    if (button != null) {
                        index = choices.IndexOf(button.Tag as string);
                    }
                    else if (multipleChoiceVariable.OtherAllowed && object.ReferenceEquals(_otherButton, FocusManager.GetFocusedElement())) {
                        index = choices.Count() - 1;
                    }
                    if (index >= 0) {
                        // For example, with options A, B, C and Other: Down on C moves to Other,
                        // Down on Other wraps to A, and Up on A wraps to Other.
                        switch (e.Key) {
                            case Key.Left:
                            case Key.Up:
                                if (index == 0) {
                                    index = choices.Count() - 1;
                                }
                                else
                                    --index;
                                break;
                            case Key.Right:
                            case Key.Down:
                                if (index < (choices.Count() - 1))
                                    ++index;
                                else
                                    index = 0;
                                break;
                        }
                        _dialogItemNode.ListAnswer = new[] { values[index] };
                        // The radios are re-synced from the new answer, then focus moves to the
                        // new choice so the next arrow starts from it.
                        SetControlAnswer();
                        SetFocus(choices[index]);
                        e.Handled = true;
                    }
                }
                else if ((multipleChoiceVariable.Style == MultipleChoiceStyle.SingleSelList) ||
                         (multipleChoiceVariable.Style == MultipleChoiceStyle.MultipleSelList)) {
                    if (e.Key == Key.Down) {
                        var index = _listBox.SelectedIndex;
                        // With no selection, either arrow selects the prefix match of the other
                        // text, or the first item. Otherwise the selection moves one step and
                        // stays put at either end.
                        if (index < 0) {
                            _listBox.SelectedIndex = GetMatchingListBoxIndex();
                        }
                        else if (index < (_listBox.Items.Count - 1)) {
                            _listBox.SelectedIndex = index + 1;
                        }
                        e.Handled = true;
                    }
                    else if (e.Key == Key.Up) {
                        var index = _listBox.SelectedIndex;
                        if (index < 0) {
                            _listBox.SelectedIndex = GetMatchingListBoxIndex();
                        }
                        else if (index > 0) {
                            _listBox.SelectedIndex = index - 1;
                        }
                        e.Handled = true;
                    }
                }
            }

            base.OnKeyDown(e);
        }

        /// <summary>
        /// After the base update, if no resource option is active and options exist, the first
        /// option is tried. When that option has no resource the name stays null, so it is tried
        /// again on each Update.
        /// </summary>
        public override void Update(bool forceUpdate)
        {
            base.Update(forceUpdate);

            if ((_resourceOptionName == null) && (_dialogItemNode.GetOptions().Count > 0)) {
                SetResourceOptionName(_dialogItemNode.GetOptions()[0].Name);
            }
        }

        private const int InterColumnSpacing = 5;

        /// <summary>
        /// Static metrics shared by all instances. They read styles from
        /// Application.Current.Resources when the class is first initialised, so those resources
        /// must be loaded by then.
        /// </summary>
        private static ITextMetrics s_textMetrics = new TextBlockMetrics("DialogTextStyle");
        private static ITextMetrics s_readOnlyComboTextBoxMetrics = new ControlMetrics(new TextBox() { Style = Application.Current.Resources["MultipleChoiceTextBoxReadOnlyStyle"] as Style });
        private static ITextMetrics s_listItemMetrics = new ControlMetrics(new ListBoxItem() { Style = Application.Current.Resources["MultipleChoiceListBoxItemStyle"] as Style });
        private static ITextMetrics s_listItemReadOnlyMetrics = new ControlMetrics(new ListBoxItem() { Style = Application.Current.Resources["MultipleChoiceListBoxItemReadOnlyStyle"] as Style });

        /// <summary>
        /// 0 means not computed; CalculatedWidth fills and caches it.
        /// </summary>
        private double _calculatedWidth;
        /// <summary>
        /// For radio styles, holds only the option radios, not the other radio. For checkbox
        /// styles, holds the option boxes plus a final $00NOTA box when OtherAllowed. Null for list
        /// and combo styles.
        /// </summary>
        private List<ToggleButton> _buttons;
        private string _groupName;
        private Border _border;
        /// <summary>
        /// 1 for the plain button styles, 2 or 3 for grids. CalculatedWidth multiplies the
        /// per-column widths by it.
        /// </summary>
        private int _numColumns;
        private MultChoiceListBox _listBox;
        private MultChoiceComboBox _comboBox;
        private MultChoiceEditableComboBoxControl _editableComboBox;
        /// <summary>
        /// Item source for list and combo styles, possibly with a trailing $00NOTA item. Null for
        /// button styles.
        /// </summary>
        private List<OptionPrompt> _optionPromptList;
        private ITextMetrics _listItemMetrics;

        private ToggleButton _otherButton;
        /// <summary>
        /// Created for RadioButtons and RadioButtonGrid with OtherAllowed, and for SingleSelList
        /// with OtherAllowed. Its presence also switches an explicit Exact FieldWidth to
        /// Calculated.
        /// </summary>
        private TextBox _otherTextBox;
        private TextBox _readOnlyComboTextBox;

        private ToggleButton _noneOfTheAboveButton;

        /// <summary>
        /// Name of the option whose resource is active, or null when the item's own resource or
        /// none applies.
        /// </summary>
        private string _resourceOptionName;
        private bool _hasOptionResource;

        /// <summary>
        /// Raised while the $00NOTA handler unchecks the other boxes, so button_Unchecked does not
        /// rebuild the answer.
        /// </summary>
        private bool _inCheckedNoneOfTheAbove;
        /// <summary>
        /// Raised while button_Checked clears the $00NOTA box, so its Unchecked handler does not
        /// set the answer to null.
        /// </summary>
        private bool _inCheckedButton;
        /// <summary>
        /// Raised for the whole of SetControlAnswer. Every user-event handler checks it and skips
        /// writing ListAnswer.
        /// </summary>
        private bool _inUpdateControlAnswer;
        /// <summary>
        /// Set by SetOtherTextBoxInternal and consumed by the next TextChanged. The second flag
        /// additionally asks that handler to focus the box.
        /// </summary>
        private bool _ignoreNextTextChange;
        private bool _ignoreNextTextChangeAndNeedFocus;
    }
}
