namespace EvmeDex.Server.Engine
{
	using System;
	using System.Globalization;

	/// <summary>
	/// Supplies the page title text to the dot-code parser for one interview node.
	/// </summary>
	public class TitleParserSource : IDotCodeParserSource
	{
		private InterviewNode _interviewNode;
		public TitleParserSource(InterviewNode interviewNode)
		{
			_interviewNode = interviewNode;
		}

		public string SourceString
		{
			get {
				string title;
				IterationNode iterNode = null;
				// A dialog inside a spreadsheet row takes its numbering from the row, not from
				// itself.
				if (_interviewNode.Parent.Type == InterviewNodeType.Iteration && ((IterationNode)_interviewNode.Parent).IsSpreadsheetRowInSpreadsheet) {
					iterNode = _interviewNode.Parent as IterationNode;
				} else if (_interviewNode.Type == InterviewNodeType.Iteration) {
					iterNode = _interviewNode as IterationNode;
				}
				
				if (iterNode != null)
				{
					// On-the-fly iterations show the localized "new" prefix instead of index
					// numbers.
					if (iterNode.New)
					{
						// We should output "New" for repeat iterations created on the fly.
						title = string.Format(CultureInfo.InvariantCulture, "{0}: {1}",
							_interviewNode.GetResourceString("ui_new"),
							String.IsNullOrEmpty(_interviewNode.Title) ? _interviewNode.Dialog.Name : _interviewNode.Title);
					}
					else
					{
						// This is an iteration of a repeat - prefix the title with the iteration index.
						// Example:  2.4 Child Details
						title = string.Format(CultureInfo.InvariantCulture, "{0}{1}", RepeatIndices.ToPrefixString(_interviewNode.Indices), 
							String.IsNullOrEmpty(_interviewNode.Title) ? _interviewNode.Dialog.Name : _interviewNode.Title);
					}
				}
				else
				{
					// This is not an iteration - use the plain variable title which comes from the composed attribute string.
					title = String.IsNullOrEmpty(_interviewNode.Title) ? _interviewNode.Variable.Name : _interviewNode.Title;
				}

				return title;
			}
		}
	}
}
