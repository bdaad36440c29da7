/*
 * Contract giving access to two element names and the dialog control, and a way to close the
 * interview.
 */
using System.Windows.Controls;

namespace EvmeDex.Server.Dialog
{
	public interface IInterview
	{
		string ScriptLinkDialogElementName { get; }
		string ComputationVariableName { get; }
		DialogControl DialogControl { get; }
		void CloseInterview();
	}
}
