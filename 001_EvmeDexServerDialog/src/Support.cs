using System;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace EvmeDex.Server.Dialog {
	//-----------------------------------------------------------------------------------
	// ErrorStateChangeEventArgs Class
	//-----------------------------------------------------------------------------------

	/// <summary>
	/// Event arguments of <see cref="IterationRow.ErrorStateChanged"/> event.
	/// Contains information about the cells error state.
	/// </summary>
	internal class ErrorStateChangeEventArgs : EventArgs, IEquatable<ErrorStateChangeEventArgs> {
		private int _column;
		private int _iterationId;
		private bool _isError;
		private string _message;

		/// <summary>
		/// Column is the cell's index in the row; iterationId comes from the iteration node and is
		/// not the displayed row number.
		/// </summary>
		internal ErrorStateChangeEventArgs(int column, int iterationId, bool isError, string message) {
			_column = column;
			_iterationId = iterationId;
			_isError = isError;
			_message = message;
		}

		/// <summary>Gets the column number of the cell</summary>
		internal int Column {
			get { return _column; }
		}

		/// <summary>Gets the row iteration number of the cell</summary>
		/// <remarks>Iteration numbers may be skipped, so this doesn't necessarily represent the
		/// row field in the spreadsheet.</remarks>
		internal int IterationId {
			get { return _iterationId; }
		}

		/// <summary>Gets a bool indicating whether the cell has an error</summary>
		/// <value>
		/// True if the cell has an error, false otherwise
		/// </value>
		internal bool IsError {
			get { return _isError; }
		}

		/// <summary>
		/// Get the error message
		/// </summary>
		/// <value>
		/// The error message.
		/// </value>
		internal string Message {
			get { return _message; }
		}

		/// <summary>
		/// Two instances are equal when they name the same cell, that is, the same iteration and
		/// column, whatever their error state or message.
		/// </summary>
		public override bool Equals(object obj) {
			ErrorStateChangeEventArgs eventArgs = obj as ErrorStateChangeEventArgs;
			if (eventArgs == null) {
				return false;
			}
			return Equals(eventArgs);
		}

		public override int GetHashCode() {
			// Built from the same fields as Equals, so equal instances give equal hash codes.
			return _iterationId * 397 ^ _column;
		}

		#region IEquatable<ErrorStateChangeEventArgs> Members
		public bool Equals(ErrorStateChangeEventArgs eventArgs) {
			if (eventArgs == null) {
				return false;
			}
			// IsError and Message are left out of the comparison, so a change of message for the
			// same cell compares as equal.
			return eventArgs.IterationId == _iterationId && eventArgs.Column == _column;
		}
		#endregion
	}

	//-----------------------------------------------------------------------------------
	// OptionSelectedEventArgs
	//-----------------------------------------------------------------------------------

	/// <summary>Event arguments for the <see cref="MultipleChoiceVariableCell.OptionSelected"/> event and the <see cref="IterationRow.OptionSelected"/> event.</summary>
	internal class OptionSelectedEventArgs : EventArgs {
		private string _optionName;

		/// <summary>Constructor.</summary>
		/// <param name="optionName">The option name</param>
		internal OptionSelectedEventArgs(string optionName) {
			_optionName = optionName;
		}

		/// <summary>Gets the option name of the option selected.</summary>
		/// <value>The option name of the option selected</value>
		internal string OptionName {
			get { return _optionName; }
		}
	}

	//-----------------------------------------------------------------------------------
	// NavigateToChildEventArgs
	//-----------------------------------------------------------------------------------

	/// <summary>Event arguments for the <see cref="IterationRow.NavigateToChild"/> event.</summary>
	internal class NavigateToChildEventArgs : EventArgs {
		/// <summary>Constructor.</summary>
		/// <param name="childDialogCell">The <see cref="ChildDialogCell"/> the was clicked.</param>
		internal NavigateToChildEventArgs(ChildDialogCell childDialogCell) {
			ChildDialogCell = childDialogCell;
		}

		/// <summary>Gets the <see cref="ChildDialogCell"/> the was clicked.</summary>
		/// <value>The <see cref="ChildDialogCell"/> the was clicked.</value>
		internal ChildDialogCell ChildDialogCell { get; private set; }
	}
}
