/*
 * Extends DatePicker with a string RawText property that mirrors the picker's text box, including
 * text that is not a valid date. Typed text flows into RawText on each text change, on Tab,
 * PageUp, PageDown, Home and End, and on focus loss. Picking a date, or assigning RawText in code,
 * writes back into the text box. The text box is found in OnApplyTemplate and hooked up on Loaded,
 * so RawText set earlier is copied in once the template exists.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace EvmeDex.Server.Dialog
{
	public class AnswerDatePicker : DatePicker
	{
		#region Constructor

		public AnswerDatePicker()
		{
			// Loaded and Unloaded pair the TextChanged subscription, so a control that is unloaded
			// and loaded again holds exactly one subscription.
			this.Loaded += new RoutedEventHandler(AnswerDatePicker_Loaded);
			this.Unloaded += new RoutedEventHandler(AnswerDatePicker_Unloaded);

			this.SelectedDateChanged += new EventHandler<SelectionChangedEventArgs>(AnswerDatePicker_SelectedDateChanged);
		}

		#endregion

		#region Private Fields

		private DatePickerTextBox _textBox;

		#endregion

		#region Overrides

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// Stays null if the template has no DatePickerTextBox named "TextBox"; every later use
			// checks for null.
			this._textBox = this.GetTemplateChild("TextBox") as DatePickerTextBox;

			// Copies a RawText value assigned before the template existed, because the change
			// callback skipped the text box while it was null.
			if (this.RawText != null)
				this._textBox.Text = this.RawText;
		}

		#endregion

		#region Private Methods

		private void AnswerDatePicker_Loaded(object sender, RoutedEventArgs e)
		{
			if (this._textBox != null)
				this._textBox.TextChanged += new TextChangedEventHandler(_textBox_TextChanged);
		}

		private void AnswerDatePicker_Unloaded(object sender, RoutedEventArgs e)
		{
			if (this._textBox != null)
				this._textBox.TextChanged -= new TextChangedEventHandler(_textBox_TextChanged);
		}

		private void SynchText()
		{
			if (this._textBox != null)
				this.RawText = this._textBox.Text;
		}

		#endregion

		#region Protected Methods

		protected override void OnKeyDown(KeyEventArgs e)
		{
			// Copies the typed text into RawText before the base class handles these keys.
			if (e.Key == Key.Tab || e.Key == Key.PageUp || e.Key == Key.PageDown || e.Key == Key.Home || e.Key == Key.End)
				this.SynchText();

			base.OnKeyDown(e);
		}

		protected override void OnLostFocus(RoutedEventArgs e)
		{
			this.SynchText();
			base.OnLostFocus(e);
		}

		#endregion

		#region Event Handlers

		void _textBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			this.SynchText();
		}

		void AnswerDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
		{
			// A cleared date gives an empty string, not null; a date becomes its current-culture
			// short date string.
			this.RawText = this.SelectedDate.HasValue ? this.SelectedDate.Value.ToShortDateString() : String.Empty;
		}

		#endregion

		#region Properties

		// Dependency Properties

		public static readonly DependencyProperty RawTextProperty = DependencyProperty.Register(
			"RawText", typeof(string), typeof(AnswerDatePicker), new PropertyMetadata(null, OnRawTextPropertyChanged)
			);

		public string RawText
		{
			get { return (string)GetValue(RawTextProperty); }
			set { SetValue(RawTextProperty, value); }
		}

		#endregion

		#region DependencyObject Callbacks

		/// <summary>
		/// A null NewValue is shown as empty text, and the callback runs only when the value
		/// changes, so the text box to RawText to text box round trip stops after one pass.
		/// </summary>
		private static void OnRawTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			AnswerDatePicker picker = d as AnswerDatePicker;

			if (picker._textBox != null)
				picker._textBox.Text = (string)e.NewValue ?? String.Empty;
		}

		#endregion
	}
}
