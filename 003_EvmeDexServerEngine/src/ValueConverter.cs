/*
 * Casts one IValue type to another at runtime. It returns the same object if it already is a TOut,
 * otherwise it throws InvalidCastException naming both types.
 */
using System;

namespace EvmeDex.Server.Engine
{

	public static class ValueConverter
	{

		public static TOut Convert<TIn, TOut>(TIn value)
			where TIn : IValue
			where TOut : IValue
		{
            // A null value fails the is test, so it throws as well.
            if ((object)value is TOut)
                return (TOut)(object)value;
			else
				throw new InvalidCastException(String.Format("Invalid cast from {0} to {1}.", typeof(TIn).Name, typeof(TOut).Name));
		}


	}

}
