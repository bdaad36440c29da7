using System;
using System.Linq;
using System.Text;

namespace EvmeDex.Server.Engine
{
	public static class Util
	{
		public static string MakeValidIdent(this string name)
		{
			// Empty input also throws ArgumentNullException.
			if (string.IsNullOrEmpty(name))
				throw new ArgumentNullException();
			StringBuilder sbIdent = new StringBuilder();
			for (int i = 0; i < name.Length; i++)
			{
				char c = name[i];
				// If c is not valid...
				if ((0 == i && !Char.IsLetter(c)) || !Char.IsLetterOrDigit(c) || c > 127)
				{
					// ...escape it.
					sbIdent.AppendFormat("_{0:X4}", Convert.ToInt32(c));
				}
				else
				{
					// Otherwise, just append it to the builder.
					sbIdent.Append(c);
				}
			}
			return sbIdent.ToString();
		}
	}
}
