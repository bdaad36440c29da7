/*
 * TextBox that raises NavigationKeyPress for PageUp and PageDown before its normal key handling.
 * It exposes the template's scroll viewer and lets ReadOnlyBackground replace the background of
 * the read-only border. The brush is applied in OnApplyTemplate for values set earlier and by the
 * change callback afterwards.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvmeDex.Server.Dialog
{
	internal class AnswerTextBox : TextBox
	{
		public static readonly DependencyProperty ReadOnlyBackgroundProperty = DependencyProperty.Register("ReadOnlyBackground",
																																				typeof(Brush), typeof(AnswerTextBox),
																																				new PropertyMetadata(null, ReadOnlyBackgroundChanged));

		private ScrollViewer _scrollViewer = null;
		private Border _readOnlyBorder = null;

		internal event EventHandler<KeyEventArgs>     NavigationKeyPress;

		protected override void OnKeyDown(KeyEventArgs e)
		{
			// Listeners run before the base handler, which is called for every key either way.
			if ((e.Key == Key.PageUp || e.Key == Key.PageDown) && NavigationKeyPress != null)
				NavigationKeyPress(this, e);

			base.OnKeyDown(e);
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			_scrollViewer = GetTemplateChild("ContentElement") as ScrollViewer;

			_readOnlyBorder = GetTemplateChild("ReadOnlyVisualElement") as Border;
			if (_readOnlyBorder != null)
			{
				// A null brush leaves the template's own background in place here.
				if (ReadOnlyBackground != null)
					_readOnlyBorder.Background = ReadOnlyBackground;
			}
		}

		/// <summary>
		/// Null until the template is applied, or if it has no ScrollViewer named "ContentElement".
		/// </summary>
		internal ScrollViewer ScrollViewer
		{
			get
			{
				return _scrollViewer;
			}
		}

		public Brush ReadOnlyBackground
		{
			get
			{
				return (Brush)GetValue(ReadOnlyBackgroundProperty);
			}
			set
			{
				SetValue(ReadOnlyBackgroundProperty, value);
			}
		}

		/// <summary>
		/// Unlike OnApplyTemplate, a null new value is assigned and clears the border background.
		/// </summary>
		private static void ReadOnlyBackgroundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			AnswerTextBox t = (AnswerTextBox)d;
			if (t._readOnlyBorder != null)
				t._readOnlyBorder.Background = (Brush)e.NewValue;
		}

		/// <summary>
		/// Starts at 1 and is only stored here; nothing in this class updates it from the text.
		/// </summary>
		private int _lineCount = 1;
		internal int LineCount
		{
			get { return _lineCount; }
			set { _lineCount = value; }
		}
	}
}
