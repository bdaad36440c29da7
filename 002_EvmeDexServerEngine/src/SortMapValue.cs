namespace EvmeDex.Server.Engine
{
 	/// <summary>
	/// Stores the two values, along with their original index, for use in sorting the AssemblyValueMap of an interview.
	/// </summary>
	public class SortMapValue 
	{
		/// <summary>
		/// Position before sorting; it lets the sorted pairs map back to their original entries.
		/// </summary>
		public int Index { get; set; }

		public IValue Value1 { get; set; }

		public IValue Value2 { get; set; }

		public SortMapValue(int index) 
		{
			Index = index;
		}
	}
}
