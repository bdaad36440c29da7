using System;

namespace EvmeDex.Server.Engine
{
	/// <summary>
	/// Specifies data for the RefreshInterviewProgress notification event.
	/// </summary>
	public class RefreshInterviewProgressEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the RefreshInterviewProgressEventArgs class based on answer count and error status.
		/// </summary>
		public RefreshInterviewProgressEventArgs(int answeredQuestions, int totalQuestions, bool hasRequiredUnansweredQuestions, bool hasErrorText)
		{
			// No check ties the values together: answered may exceed total, either may be zero,
			// and the two flags are not derived from the counts.
			this.AnsweredQuestions = answeredQuestions;
			this.TotalQuestions = totalQuestions;
			this.HasRequiredUnansweredQuestions = hasRequiredUnansweredQuestions;
			this.HasErrorText = hasErrorText;
		}

		/// <summary>
		/// Gets the number of questions that have been answered.
		/// </summary>
		public int AnsweredQuestions 
		{ 
			get; 
			private set; 
		}

		/// <summary>
		/// Gets the total number of questions in the interview.
		/// </summary>
		public int TotalQuestions 
		{ 
			get; 
			private set; 
		}

		/// <summary>
		/// Gets a value indicating whether there are any required unanswered questions in the interview.
		/// </summary>
		public bool HasRequiredUnansweredQuestions 
		{ 
			get; 
			private set; 
		}

		/// <summary>
		/// Gets a value that indicates whether any of the questions have error text defined and displayed.
		/// </summary>
		public bool HasErrorText 
		{ 
			get; 
			private set; 
		}
	}
}
