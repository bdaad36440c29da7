using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace EvmeDex.Server.Dialog
{
	/// <summary>
	/// Fades an image (a resource or clear answer button) in while the pointer is over its control
	/// or focus is in it, and out otherwise. The image starts faded out.
	/// </summary>
	internal class Fader
	{
		private static readonly Duration s_fadeDuration = new Duration(TimeSpan.FromMilliseconds(250));

		private Image _image;
		private Storyboard _storyboard;
		private DoubleAnimation _animation;
		private bool _visible = false;

		#region Constructors

		/// <summary>
		/// Creates a fader for the given image and makes the image transparent.
		/// </summary>
		/// <param name="image">The image to fade</param>
		internal Fader(Image image)
		{
			_image = image;
			_image.Opacity = 0.0;

			_animation = new DoubleAnimation() { Duration = s_fadeDuration };
			Storyboard.SetTarget(_animation, _image);
			Storyboard.SetTargetProperty(_animation, new PropertyPath("Opacity"));

			// The animation lets go of the opacity when it ends, so the local value set in Fade
			// holds afterwards, and so does an opacity a caller sets directly.
			_storyboard = new Storyboard() { FillBehavior = FillBehavior.Stop };
			_storyboard.Children.Add(_animation);
		}

		#endregion

		/// <summary>
		/// Fades the image in (visible) or out. Asking for the state it is already in or fading to
		/// does nothing.
		/// </summary>
		internal void Fade(bool visible)
		{
			if (visible == _visible)
				return;
			_visible = visible;

			// A fade still running is taken over from the opacity it has reached.
			double from = _image.Opacity;
			double to = visible ? 1.0 : 0.0;
			_storyboard.Stop();
			_animation.From = from;
			_animation.To = to;
			_image.Opacity = to;
			_storyboard.Begin();
		}
	}
}
