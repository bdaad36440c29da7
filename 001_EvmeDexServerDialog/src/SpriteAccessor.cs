/*
 * Exposes SpriteCache images by name through an indexer, always in the Enabled state.
 */
using System;
using System.Dynamic;
using System.Windows.Media;

namespace EvmeDex.Server.Dialog
{
	public class SpriteAccessor
	{
		public ImageSource this[String imageName]
		{
			get { return SpriteCache.GetImage(imageName, ImageState.Enabled); }
		}
	}
}
