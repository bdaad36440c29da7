using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace EvmeDex.Server.Dialog {
	//---------------------------------------------------------------------------------------
	// InterviewStack
	//---------------------------------------------------------------------------------------

	/// <summary>
	/// Custom Silverlight dialog controls need to know what their parent interview is, and need to know what
	/// their interviews level in the marking variable hierarchy is.
	/// </summary>
	/// <remarks>The interview stack is used internally by the Spreadsheet control to manage the properties
	/// NextMarkingVariableName, HighestComputationVariableLevel, and NextMarkingVariableLovel. These properties are used
	/// by the Spreadsheet to determine where to interrupt its iterations with a marking variable (since marking variables
	/// are leaves in the tree, and can't be simply walked by the Spreadsheet without breaking its grid display).
	/// NOTE: Only those interviews from which computations have been requested are pushed here.
	/// </remarks>
	public static class InterviewStack {
		/// <summary>
		/// Gets the number of interviews on the interview stack.
		/// </summary>
		/// <value>
		/// The number of interviews.
		/// </value>
		/// <remarks>The count of interviews on the stack can be used to determine whether a particular interview is
		/// a marking variable interview, i.e., when the count is greater than or equal to 2.</remarks>
		public static int Depth { get { return s_interviewStack.Count; } }

		/// <summary>
		/// Gets the currently active interview.
		/// </summary>
		/// <value>
		/// The current interview.
		/// </value>
		public static IInterview CurrentInterview { get { return s_interviewStack.Peek(); } }

		public static bool InPopupInterview { get { return Depth > 1; } }

		public static event EventHandler<InterviewOpenedEventArgs> PopupInterviewOpened;
		public static event EventHandler<InterviewClosedEventArgs> PopupInterviewClosed;

		/// <summary>
		/// Pushes the interview.
		/// </summary>
		public static void PushInterview(IInterview interview) {
			// The parent name is read before the push and is given only when the stack already
			// holds at least two interviews; a first pop-up over the root has a null parent.
			string parentInterview = (Depth > 1) ? CurrentInterview.ComputationVariableName : null;
			s_interviewStack.Push(interview);
			// Pushing the root interview (depth 1) raises no event; only pushes that reach depth 2
			// or more count as pop-ups.
			if (InPopupInterview && PopupInterviewOpened != null) {
				PopupInterviewOpened(interview, new InterviewOpenedEventArgs(interview.ScriptLinkDialogElementName, interview.ComputationVariableName, parentInterview));
			}
		}

		/// <summary>
		/// Pops the interview.
		/// </summary>
		/// <returns></returns>
		public static IInterview PopInterview() {
			// Read before the pop, because the event is about the interview that was just closed.
			bool wasInPopupInterview = InPopupInterview;
			// Throws InvalidOperationException on an empty stack.
			IInterview poppedInterview = s_interviewStack.Pop();
			if (wasInPopupInterview && PopupInterviewClosed != null) {
				// After the pop, CurrentInterview is the interview returned to; its parent name is
				// given only when that interview is itself a pop-up.
				string parentInterview = (Depth > 1) ? CurrentInterview.ComputationVariableName : null;
				PopupInterviewClosed(CurrentInterview, new InterviewClosedEventArgs(parentInterview, poppedInterview.ComputationVariableName));
			}
			return poppedInterview;
		}

		/// <summary>
		/// Our interview stack. The Spreadsheet control uses it to track marking variable interview levels.
		/// </summary>
		private static Stack<IInterview> s_interviewStack = new Stack<IInterview>();
	}

	//-----------------------------------------------------------------------------------
	// InterviewOpenedEventArgs Class
	//-----------------------------------------------------------------------------------

	/// <summary>
	/// Class that holds information about a, surprise!, interview being launched via ScriptLinking.
	/// </summary>
	[ScriptableType]
	public class InterviewOpenedEventArgs : EventArgs {
		/// <summary>
		/// Constructs an InterviewOpenedEventArgs object.
		/// </summary>
		/// <param name="source">The name of the launching element.</param>
		/// <param name="interview">The name of the launched interview.</param>
		/// <param name="parentInterview">The name of the parent interview of the launched interview.</param>
		public InterviewOpenedEventArgs(string source, string interview, string parentInterview) {
			Source = source;
			Interview = interview;
			ParentInterview = parentInterview;
		}

		public string Source { get; private set; }
		public string Interview { get; private set; }
		public string ParentInterview { get; private set; }
	}

	//-----------------------------------------------------------------------------------
	// InterviewClosedEventArgs Class
	//-----------------------------------------------------------------------------------

	/// <summary>
	/// Class that holds information about a, surprise!, interview being closed.
	/// </summary>
	[ScriptableType]
	public class InterviewClosedEventArgs : EventArgs {
		/// <summary>
		/// Constructs an InterviewClosedEventArgs object.
		/// </summary>
		/// <param name="interview">The name of the interview being returned to.</param>
		/// <param name="closedInterview">The name of the interview being closed.</param>
		public InterviewClosedEventArgs(string interview, string closedInterview) {
			Interview = interview;
			ClosedInterview = closedInterview;
		}

		public string Interview { get; private set; }
		public string ClosedInterview { get; private set; }
	}
}
