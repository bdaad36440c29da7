using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeDex.Server.Engine;
using Liquid;

namespace EvmeDex.Server.Dialog
{
	public partial class ContextMenuControl : UserControl
	{
        /// <summary>
        /// Built on first open and reused afterwards; the repeat items' enabled states are
        /// re-read on each later opening.
        /// </summary>
        Popup _popup;

		public ContextMenuControl()
		{
			InitializeComponent();
            // Keeps the open popup aligned with the image when the plug-in area is resized.
            Application.Current.Host.Content.Resized += new EventHandler(Content_Resized);
		}

        public InterviewNode InterviewNode { get; set; }

        public bool ShowEraseAllAnswers { get; set; }

		/// <summary>
		/// The menu opens only when there is a node and at least one section to show: Erase All
		/// Answers, the repeat commands, or both.
		/// </summary>
		private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
            e.Handled = true; // Don't allow this click event to bubble up to the header...

            // If there's an interview node...
            if (InterviewNode != null)
            {
                // If we're configured to show the "Erase All" command or this interview node is a repeat...
                if (ShowEraseAllAnswers || InterviewNode.Type == InterviewNodeType.Repeat)
                {
                    // If the context menu popup does not already exist...
                    if (_popup == null)
                    {
                        // Create a new menu...
                        Liquid.Menu menu = new Liquid.Menu();
                        menu.ItemSelected += new MenuEventHandler(menu_ItemSelected);
                        menu.SizeChanged += new SizeChangedEventHandler(menu_SizeChanged);

                        // If we're configured to do so...
                        if (ShowEraseAllAnswers)
                        {
                            // Add the "Erase All Answers" menu item
                            menu.Items.Add(new MenuItem(InterviewNode.GetResourceString("hdmnuEraseAllAns")) { Tag = Command.EraseAnswers, IsEnabled = true, IconImageSource = SpriteCache.GetImage("hd-dlg-clr", ImageState.Enabled) });
                        }

                        // If this is a repeat node...
                        if (InterviewNode.Type == InterviewNodeType.Repeat)
                        {
                            // If we already have at least one item in the menu, insert a divider...
                            if (menu.Items.Count > 0)
                            {
                                menu.Items.Add(new MenuDivider());
                            }

                            // Add repeat commands...
                            RepeatNode repeatNode = InterviewNode.Parent as RepeatNode;
                            // A Repeat-typed node is taken to be an IterationNode whose parent is
                            // a RepeatNode; any other shape throws here.
                            int iterationNumber = (InterviewNode as IterationNode).IterationNumber;
                            menu.Items.Add(CreateRepeatCommandMenuItem("hdmnuNewRep", Command.AddIteration, repeatNode, iterationNumber));
                            menu.Items.Add(CreateRepeatCommandMenuItem("hdmnuInsRep", Command.InsertIteration, repeatNode, iterationNumber));
                            menu.Items.Add(CreateRepeatCommandMenuItem("hdmnuDelRep", Command.DeleteIteration, repeatNode, iterationNumber));
                            menu.Items.Add(new MenuDivider());
                            menu.Items.Add(CreateRepeatCommandMenuItem("hdmnuMoveUp", Command.MoveIterationUp, repeatNode, iterationNumber));
                            menu.Items.Add(CreateRepeatCommandMenuItem("hdmnuMoveDn", Command.MoveIterationDown, repeatNode, iterationNumber));
                        }

                        // A transparent brush, unlike a null background, makes the full-size
                        // canvas hit-testable, so a click anywhere outside the menu reaches
                        // canvas_MouseLeftButtonDown and closes the popup.
                        Canvas canvas = new Canvas() { Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255)), };
                        canvas.MouseLeftButtonDown += new MouseButtonEventHandler(canvas_MouseLeftButtonDown);
                        canvas.Children.Add(menu);
                        _popup = new Popup() { Child = canvas };
                    }
                    else if (InterviewNode.Type == InterviewNodeType.Repeat)
                    {
                        // Re-read enabled states, since iterations may have changed since the menu was built.
                        RepeatNode repeatNode = InterviewNode.Parent as RepeatNode;
                        int iterationNumber = (InterviewNode as IterationNode).IterationNumber;
                        foreach (object item in ((_popup.Child as Canvas).Children[0] as Liquid.Menu).Items)
                        {
                            MenuItem menuItem = item as MenuItem;
                            if (menuItem != null && menuItem.Tag is Command && (Command)menuItem.Tag != Command.EraseAnswers)
                            {
                                Command command = (Command)menuItem.Tag;
                                menuItem.IsEnabled = CommandHandler.IsRepeatCommandEnabled(command, repeatNode, iterationNumber);
                                menuItem.IconImageSource = CommandHandler.GetRepeatCommandImage(command, menuItem.IsEnabled);
                            }
                        }
                    }

                    // On first open placement is corrected in menu_SizeChanged once the menu has
                    // measured, since ActualWidth is still zero before the first layout.
                    _popup.IsOpen = true;
                    UpdateContextMenuLayout();
                }
            }
		}

        private MenuItem CreateRepeatCommandMenuItem(string menuTextStringId, Command command, RepeatNode repeatNode, int iterationNumber)
        {
            // Enabled state is read at item creation; later openings of the cached popup
            // refresh it.
            bool isEnabled = CommandHandler.IsRepeatCommandEnabled(command, repeatNode, iterationNumber);
            return new Liquid.MenuItem(this.InterviewNode.GetResourceString(menuTextStringId)) { Tag = command, IsEnabled = isEnabled, IconImageSource = CommandHandler.GetRepeatCommandImage(command, isEnabled) };
        }

        /// <summary>
        /// Right-aligns the menu under the image's bottom-right corner, clamped to the left edge.
        /// Example: corner at X 120 with a 200-wide menu gives Left = max(0, -80) = 0.
        /// </summary>
        private void UpdateContextMenuLayout()
        {
            if (_popup != null)
            {
                GeneralTransform gt = Image.TransformToVisual(Application.Current.RootVisual);
                Point p = gt.Transform(new Point(Image.ActualWidth, Image.ActualHeight));

                Canvas canvas = _popup.Child as Canvas;
                // The canvas spans the whole plug-in area so its outside-click catcher covers
                // everything.
                canvas.Height = Application.Current.Host.Content.ActualHeight;
                canvas.Width = Application.Current.Host.Content.ActualWidth;
                Liquid.Menu menu = canvas.Children[0] as Liquid.Menu;
                menu.SetValue(Canvas.LeftProperty, Math.Max(0, p.X - menu.ActualWidth));
                menu.SetValue(Canvas.TopProperty, p.Y);
            }
        }

        void menu_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateContextMenuLayout();
        }

        void Content_Resized(object sender, EventArgs e)
        {
            if (_popup != null && _popup.IsOpen)
            {
                UpdateContextMenuLayout();
            }
        }

        void menu_ItemSelected(object sender, MenuEventArgs e)
        {
            // Closed before running the command, because the command may rebuild the dialog that
            // hosts this control.
            _popup.IsOpen = false;

            // If there's an interview node...
            if (this.InterviewNode != null)
            {
                // Tag holds the Command placed on the item when the menu was built; dividers never
                // raise selection.
                Command command = (Command)Enum.ToObject(typeof(Command), (e.Parameter as MenuItem).Tag);

                switch(command)
                {
                    case Command.EraseAnswers:
                        InterviewNode.ClearAnswers();
                        break;

                    case Command.AddIteration:
                    case Command.InsertIteration:
                    case Command.DeleteIteration:
                    case Command.MoveIterationUp:
                    case Command.MoveIterationDown:
                        CommandHandler.ExecuteRepeatCommand(command, InterviewNode.Parent as RepeatNode, (InterviewNode as IterationNode).IterationNumber);
                        break;

                    // Never added to this menu; listed so it is matched by the switch and does
                    // nothing.
                    case Command.EditIteration:
                        break;
                }
            }
        }

        void canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _popup.IsOpen = false;
        }
	}
}
