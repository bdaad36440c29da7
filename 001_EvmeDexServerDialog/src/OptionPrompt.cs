/*
 * Pairs an option's name with a plain-text prompt, made by running the option's prompt through the
 * dialog's dot-code parser into an unwrapped string. Two prompts are equal when their names match
 * ordinally, and the prompt text plays no part in equality or hashing.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog {
	public class OptionPrompt : IEquatable<OptionPrompt> {
		public static OptionPrompt ToOptionPrompt(Option option) {
			var sb = new StringBuilder();
			// Pass the prompt through the parser to get its plain text.
			DialogControl.DotCodeParser.Parse(new StringParserSource(option.Prompt), new StringFormatter(sb, TextWrapping.NoWrap), false);
			return new OptionPrompt(option.Name, sb.ToString());
		}

		public OptionPrompt(string name, string prompt) {
			_name = name;
			_prompt = prompt;
		}
		
		/// <summary>
		/// Any object that is not an OptionPrompt, including null, falls back to reference equality
		/// and so compares unequal.
		/// </summary>
		public override bool Equals(object obj) {
			OptionPrompt optionPrompt = null;
			if (obj != null)
				optionPrompt = obj as OptionPrompt;
			if (optionPrompt == null)
				return base.Equals(obj);
			return Equals(optionPrompt);
		}

		public override int GetHashCode() {
			return _name.GetHashCode();
		}

		public bool Equals(OptionPrompt other) {
			return String.Compare(other.Name, _name, StringComparison.Ordinal) == 0;
		}

		public string Name { get { return _name; } set { _name = value; } }
		public string Prompt { get { return _prompt; } set { _prompt = value; } }

		private string _name;
		private string _prompt;
	}
}
