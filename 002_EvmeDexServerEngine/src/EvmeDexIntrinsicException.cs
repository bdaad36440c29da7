namespace EvmeDex.Server.Engine
{
	using System;

	// An exception which is specific to EvmeDex intrinsic methods.
	public class EvmeDexIntrinsicException : System.Exception
	{
		public EvmeDexIntrinsicException() : base()
		{
		}

		public EvmeDexIntrinsicException(string message) : base(message)
		{
		}

		public EvmeDexIntrinsicException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
