/*
 * Combinable font styles for an outline node; None means plain text.
 */
using System;

namespace EvmeDex.Server.Engine
{
	[Flags]
	public enum InterviewNodeOutlineFontFlags
	{
		None		= 0x00,
		Bold		= 0x01,
		Italic		= 0x02,
		Underline	= 0x04,
	}
}
