/*
 * Describes one sprite: key c, size w by h, sheet offset x, y, and the sheet-choice flags sn and
 * sd.
 */
using System;

namespace EvmeDex.Server.Dialog
{
	public class ImageDefinition
	{
		public String c { get; set; }
		public Int32 h { get; set; }
		public Int32 w { get; set; }
		public Int32 x { get; set; }
		public Int32 y { get; set; }

		public bool sn { get; set; }
		public bool sd { get; set; }
	}
}
