namespace EvmeDex.Server.Engine
{
	//This structure must be immutable
	public struct UnansweredValue
	{
		public override bool Equals(object obj)
		{
			// Any UnansweredValue equals any other, while null and other types never do.
			return obj is UnansweredValue;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}
}
