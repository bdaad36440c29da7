using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using EvmeDex.Server.Engine;
using System.Windows.Resources;


namespace EvmeDex.Server.Dialog
{
	/// <summary>
	/// Represents the title of a parent interview node that is rendered in the Navagation Assistant.
	/// </summary>
	public partial class ParentTitleControl : UserControl
	{
		/// <summary>
		/// Initializes a new instance of the ParentTitleControl for the given interview node owner.
		/// </summary>
		/// <param name="interviewNode">The interview node that owns this Control</param>
		public ParentTitleControl(InterviewNode interviewNode)
		{
			// Required to initialize variables
			InitializeComponent();

			// Configure the context menu
			this.ContextMenu.InterviewNode = interviewNode;

			// Only dialogs have the interview context menu
			if (interviewNode == null || interviewNode.Type != InterviewNodeType.Dialog)
				this.ContextMenu.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// The text is rebuilt only when forced or when the node's update flags include NodeTitle.
		/// Otherwise the current title is kept.
		/// </summary>
		public void Update(bool forceUpdate)
		{
			// Make sure text is up-to-date.
			if (forceUpdate || (this.ContextMenu.InterviewNode.UpdateFlags & DialogUpdateFlags.NodeTitle) == DialogUpdateFlags.NodeTitle)
			{
				StringBuilder displayText = new StringBuilder();
				// The parse goes to a plain string with Wrap, so marked-up line breaks become
				// spaces and the TextBlock does the wrapping.
				DialogControl.DotCodeParser.Parse(new TitleParserSource(this.ContextMenu.InterviewNode), new StringFormatter(displayText, TextWrapping.Wrap), false);
				this.Title.Text = displayText.ToString();
			}
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			// Navigation failures come back through the callback. When proceed is false, the
			// message is shown as an alert.
			this.ContextMenu.InterviewNode.NavigateTo(true, "", delegate(bool proceed, string message)
			{
				// The message was an error -- present it to the user.
				if (!proceed)
					Engine.Engine.Alert(message);
			});
		}
	}
}
