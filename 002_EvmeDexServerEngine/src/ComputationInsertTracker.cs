using System;

namespace EvmeDex.Server.Engine
{
	/// <summary>
	/// Used internally by the engine to track template information for completion and group stage computations.
	/// </summary>
	internal class ComputationInsertTracker
	{
		/// <summary>
		/// Gets whether or not the interview is set to run an additional template after the current interview is complete.
		/// </summary>
		internal bool IsInsertSet
		{
			get
			{
				// Both names must be non-empty; setting only the template or only the assembly
				// leaves no insert pending.
				return (!String.IsNullOrEmpty(this.InsertTemplateName) && !String.IsNullOrEmpty(this.InsertAssemblyName));
			}
		}

		/// <summary>
		/// Gets or sets the name of the next template to produce.
		/// </summary>
		internal string InsertTemplateName
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the name of the assembley associated with the next template to produce.
		/// </summary>
		internal string InsertAssemblyName
		{
			get;
			set;
		}
	}
}
