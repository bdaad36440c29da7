using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog
{
    /// <summary>
    /// This control lays out the page of one interview node: its caption, its error banner, one
    /// control per dialog item and, last, the answer source and Add buttons.
    /// </summary>
    public partial class DialogContentControl : UserControl, IInterviewNodeControl
    {
        private InterviewNode _interviewNode;
        private DialogCaptionControl _captionControl;
        private DialogErrorControl _errorControl;
        private List<INodeControl> _itemControls = new List<INodeControl>();
        // Static dialog elements, each with its DialogItemNode in Tag.
        private List<FrameworkElement> _staticElements = new List<FrameworkElement>();
        private Button _addButton;

        /// <summary>
        /// Builds the page of the given node.
        /// </summary>
        /// <param name="interviewNode">The dialog, iteration or spreadsheet repeat node to show.</param>
        /// <param name="displayCaption">False to leave out the caption (a spreadsheet repeat on the single page).</param>
        public DialogContentControl(InterviewNode interviewNode, bool displayCaption)
        {
            InitializeComponent();
            _interviewNode = interviewNode;

            if (displayCaption)
            {
                _captionControl = new DialogCaptionControl(_interviewNode);
                AddRow(_captionControl);
            }
            _errorControl = new DialogErrorControl(_interviewNode);
            AddRow(_errorControl);

            // An item placed on the previous item's line shares its row; the widths of one line
            // are percentages that add up to the whole line.
            Grid line = null;
            foreach (DialogItemNode itemNode in _interviewNode.ItemNodes)
            {
                FrameworkElement element = CreateItemControl(itemNode);
                if (element == null)
                {
                    continue;
                }
                if (line == null || !itemNode.IsOnPrevLine())
                {
                    line = new Grid();
                    AddRow(line);
                }
                line.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(itemNode.GetWidth(), GridUnitType.Star) });
                element.SetValue(Grid.ColumnProperty, line.ColumnDefinitions.Count - 1);
                line.Children.Add(element);
            }

            // The buttons share one grid, the last child of LayoutRoot: DialogControl focuses its
            // first button when tabbing forward and its last (the Add button) when tabbing back.
            bool displayAnswerSourceButton = DialogControl.DisplayAnswerSourceButton(_interviewNode);
            bool displayAddButton = _interviewNode.Type == InterviewNodeType.Iteration && (_interviewNode as IterationNode).DisplayAddButton;
            if (displayAnswerSourceButton || displayAddButton)
            {
                Grid buttonGrid = new Grid() { Margin = new Thickness(0, 5, 0, 0) };
                if (displayAnswerSourceButton)
                {
                    AddButton(buttonGrid, _interviewNode.GetResourceString("ui_select")).Click += new RoutedEventHandler(answerSourceButton_Click);
                }
                if (displayAddButton)
                {
                    _addButton = AddButton(buttonGrid, string.Empty);
                    _addButton.Click += new RoutedEventHandler(addButton_Click);
                }
                AddRow(buttonGrid);
            }
            // Text, visibility and enabled state of the Add button.
            UpdateAddButton(true);
        }

        #region IInterviewNodeControl Members

        public InterviewNode InterviewNode
        {
            get { return _interviewNode; }
        }

        /// <summary>
        /// Updates the caption, the error banner and every item control. Static elements are
        /// shown or hidden, and their text re-read, when forced or when their flags say so.
        /// </summary>
        public void Update(bool forceUpdate)
        {
            if (_captionControl != null)
            {
                _captionControl.Update(forceUpdate);
            }
            _errorControl.Update(forceUpdate);

            foreach (INodeControl control in _itemControls)
            {
                control.Update(forceUpdate);
            }

            foreach (FrameworkElement element in _staticElements)
            {
                DialogItemNode itemNode = element.Tag as DialogItemNode;
                if (forceUpdate || (itemNode.UpdateFlags & DialogUpdateFlags.Hidden) == DialogUpdateFlags.Hidden)
                {
                    element.Visibility = itemNode.Hidden ? Visibility.Collapsed : Visibility.Visible;
                }

                // Text elements are a TextBlock, dividers a Border holding the caption.
                TextBlock textBlock = (element is Border) ? (element as Border).Child as TextBlock : element as TextBlock;
                if (textBlock != null && (forceUpdate || (itemNode.UpdateFlags & DialogUpdateFlags.Prompt) == DialogUpdateFlags.Prompt))
                {
                    PromptParserSource source = new PromptParserSource(itemNode);
                    DialogControl.DotCodeParser.Parse(source, new TextBlockFormatter(textBlock, textBlock.FontSize, source.TextColor, false), false);
                }
            }
        }

        /// <summary>
        /// Updates the text, visibility and enabled state of the iteration's Add button when forced
        /// or when the engine marks the iteration with AddButtonRefresh.
        /// </summary>
        public void UpdateAddButton(bool forceUpdate)
        {
            IterationNode iterationNode = _interviewNode as IterationNode;
            if (_addButton != null && (forceUpdate || (iterationNode.UpdateFlags & DialogUpdateFlags.AddButtonRefresh) == DialogUpdateFlags.AddButtonRefresh))
            {
                (_addButton.Content as TextBlock).Text = InterviewNode.FixAmpersands(iterationNode.AddButtonText, false);
                _addButton.Visibility = iterationNode.AddButtonVisibility;
                _addButton.IsEnabled = iterationNode.AddButtonIsEnabled;
            }
        }

        public event EventHandler<KeyEventArgs> NavigationKeyPress;
        private void FireNavigationKeyPress(KeyEventArgs e)
        {
            if (NavigationKeyPress != null)
            {
                NavigationKeyPress(this, e);
            }
        }

        public event EventHandler<ResourceUpdateEventArgs> ResourceUpdate;
        private void FireResourceUpdate(ResourceUpdateEventArgs e)
        {
            if (ResourceUpdate != null)
            {
                ResourceUpdate(this, e);
            }
        }

        /// <summary>
        /// Clean up when we're done.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Unhooks and disposes every item control.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (INodeControl control in _itemControls)
                {
                    control.NavigationKeyPress -= new EventHandler<KeyEventArgs>(itemControl_NavigationKeyPress);
                    control.ResourceUpdate -= new EventHandler<ResourceUpdateEventArgs>(itemControl_ResourceUpdate);
                    control.Dispose();
                }
                _itemControls.Clear();
            }
        }

        #region Layout

        private void AddRow(FrameworkElement element)
        {
            LayoutRoot.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            element.SetValue(Grid.RowProperty, LayoutRoot.RowDefinitions.Count - 1);
            LayoutRoot.Children.Add(element);
        }

        /// <summary>
        /// Adds a button to the next column of the button grid.
        /// </summary>
        private static Button AddButton(Grid buttonGrid, string text)
        {
            Button button = new Button() { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 5, 0) };
            button.Content = new TextBlock() { Style = Application.Current.Resources["DialogButtonTextStyle"] as Style, Text = InterviewNode.FixAmpersands(text, false) };
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            button.SetValue(Grid.ColumnProperty, buttonGrid.Children.Count);
            buttonGrid.Children.Add(button);
            return button;
        }

        /// <summary>
        /// Creates the control of a dialog item by its type; static elements are drawn here.
        /// Returns null for items that are not shown (computed variables).
        /// </summary>
        private FrameworkElement CreateItemControl(DialogItemNode itemNode)
        {
            INodeControl control;
            switch (itemNode.DialogItem.Type)
            {
                case DialogItemType.TextVariable:
                    control = new TextInputControl(itemNode);
                    break;
                case DialogItemType.NumberVariable:
                    control = new NumberInputControl(itemNode);
                    break;
                case DialogItemType.DateVariable:
                    control = new DateInputControl(itemNode);
                    break;
                case DialogItemType.TrueFalseVariable:
                    control = new TrueFalseInputControl(itemNode);
                    break;
                case DialogItemType.MultipleChoiceVariable:
                    control = new MultipleChoiceInputControl(itemNode);
                    break;
                case DialogItemType.Dialog:
                    // A spreadsheet shown on this page is the grid itself; another child dialog shown
                    // on this page is its node's page, drawn in place as DialogControl draws a node;
                    // any other child dialog is a link to its own page.
                    if (itemNode.IsSpreadsheet)
                    {
                        control = new SpreadsheetControl(itemNode, SelectFromAnswerSource);
                    }
                    else if (itemNode.IsDialogOnParent)
                    {
                        InterviewNode node = itemNode.Parent.Children[itemNode.DialogItem.Name, itemNode.Parent.TemplateOfOrigin];
                        if (node is RepeatNode && !((RepeatNode)node).IsSpreadsheet)
                        {
                            control = new RepeatControl((RepeatNode)node);
                        }
                        else
                        {
                            control = new DialogContentControl(node, true);
                        }
                    }
                    else
                    {
                        control = new DialogInputControl(itemNode);
                    }
                    break;
                case DialogItemType.ScriptLinkDialogElement:
                case DialogItemType.WebLinkDialogElement:
                    control = new LinkControl(itemNode);
                    break;
                default:
                    return CreateStaticElement(itemNode);
            }
            control.NavigationKeyPress += new EventHandler<KeyEventArgs>(itemControl_NavigationKeyPress);
            control.ResourceUpdate += new EventHandler<ResourceUpdateEventArgs>(itemControl_ResourceUpdate);
            _itemControls.Add(control);
            return control as FrameworkElement;
        }

        /// <summary>
        /// Draws a text, image, horizontal divider or vertical spacing element. Their text is set
        /// by Update.
        /// </summary>
        private FrameworkElement CreateStaticElement(DialogItemNode itemNode)
        {
            FrameworkElement element;
            switch (itemNode.DialogItem.Type)
            {
                case DialogItemType.TextDialogElement:
                    element = new TextBlock() { Style = Application.Current.Resources["DialogTextStyle"] as Style, TextWrapping = TextWrapping.Wrap };
                    break;
                case DialogItemType.HorizontalDividerDialogElement:
                    HorizontalDividerDialogElement divider = itemNode.DialogItem as HorizontalDividerDialogElement;
                    // Justification's Left, Center and Right have the values of HorizontalAlignment's.
                    TextBlock caption = new TextBlock() { Style = Application.Current.Resources["DialogTextStyle"] as Style, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = (HorizontalAlignment)divider.Justification };
                    if (divider.FontSize > 0)
                    {
                        caption.FontSize = divider.FontSize;
                    }
                    // The line is the bottom edge of the border, under the caption.
                    element = new Border() { BorderBrush = new SolidColorBrush(Colors.Gray), BorderThickness = new Thickness(0, 0, 0, 1), Child = caption };
                    break;
                case DialogItemType.ImageDialogElement:
                    ImageDialogElement imageElement = itemNode.DialogItem as ImageDialogElement;
                    Image image = new Image() { Stretch = Stretch.None, HorizontalAlignment = (HorizontalAlignment)imageElement.Justification };
                    // The address is the interview's image base URL with the file name appended,
                    // as for link images.
                    image.Source = new BitmapImage(new Uri(((BaseInterviewNode)itemNode.Parent).InterviewImageUrl + imageElement.ImageFile, UriKind.RelativeOrAbsolute));
                    image.ImageFailed += new EventHandler<ExceptionRoutedEventArgs>(image_ImageFailed);
                    element = image;
                    break;
                case DialogItemType.VerticalSpacingDialogElement:
                    element = new Grid() { Height = (itemNode.DialogItem as VerticalSpacingDialogElement).Spacing };
                    break;
                default:
                    return null;
            }
            element.Tag = itemNode;
            _staticElements.Add(element);
            return element;
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Opens the answer source of the node (this page's node, or a spreadsheet row) and, when
        /// the window closes with a chosen row, sets the node's answers from it.
        /// </summary>
        private void SelectFromAnswerSource(InterviewNode interviewNode)
        {
            AnswerSourceWindow answerSourceWindow = new AnswerSourceWindow(interviewNode);
            answerSourceWindow.Closed += delegate(object sender, EventArgs e)
            {
                // A double click in the grid also closes with true, with or without a row.
                if (answerSourceWindow.DialogResult == true && answerSourceWindow.SelectedRow != null)
                {
                    interviewNode.SetAnswersFromAnswerSourceRow(answerSourceWindow.MappedNodes, answerSourceWindow.SelectedRow);
                }
            };
            answerSourceWindow.Show();
        }

        private void answerSourceButton_Click(object sender, RoutedEventArgs e)
        {
            SelectFromAnswerSource(_interviewNode);
        }

        private void addButton_Click(object sender, RoutedEventArgs e)
        {
            (_interviewNode.Parent as RepeatNode).AddIteration();
        }

        /// <summary>
        /// If the specified image failed to load, show a missing image icon
        /// </summary>
        private void image_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            (sender as Image).Source = SpriteCache.GetImage("hd-img-missing", ImageState.Enabled);
        }

        private void itemControl_NavigationKeyPress(object sender, KeyEventArgs e)
        {
            FireNavigationKeyPress(e);
        }

        private void itemControl_ResourceUpdate(object sender, ResourceUpdateEventArgs e)
        {
            FireResourceUpdate(e);
        }

        #endregion
    }
}
