/*
 * Represents one choice in an option list: a name, a prompt text produced on demand by an optional
 * evaluator, and a resource. Equals compares names ordinally, ignoring case. Prompt falls back to
 * the name until EvaluatePrompt has stored a non-empty result.
 */
using System.Windows;
using System;

namespace EvmeDex.Server.Engine {
	public class Option : IEquatable<Option> {

		#region Fields
		string _name;
		string _prompt;
		TextEvaluator _promptEvaluator;
		bool _hasEvaluatedPrompt;
		Resource _resource;

		#endregion
		#region Constructors

		public Option(string name, TextEvaluator promptEvaluator, Resource resource) {
			_name = name;
			_prompt = string.Empty;
			_hasEvaluatedPrompt = false;
			_promptEvaluator = promptEvaluator;
			_resource = resource;
			}

		#endregion

		#region Public Methods

		public override bool Equals(object obj) {
			// check for null
			if (!(obj is Option))
				return false;
			return Equals(obj as Option);
			}

		public bool Equals(Option option) {
			return string.Compare(option.Name, _name, StringComparison.OrdinalIgnoreCase) == 0;
			}

		public override int GetHashCode() {
			return _name.GetHashCode();
			}

		#endregion

		#region Public Properties

		public string Name {
			get {
				return _name;
				}
			}

		public string Prompt {
			get {
				if (!string.IsNullOrEmpty(_prompt))
					return _prompt;
				return _name;
				}
			}

		/// <summary>
		/// A prompt evaluated once is cached. Only a DynamicTextEvaluator is run again on every
		/// call.
		/// </summary>
		public void EvaluatePrompt() {
			// If the prompt has never been evaluated or if we have a DynamicTextEvaluator
			// then evaluate.  DynamicTextEvaluators can change their value independent of
			// the FactGatheringContext.  
			if (!_hasEvaluatedPrompt ||
					(_promptEvaluator != null && _promptEvaluator is DynamicTextEvaluator)) {
				_prompt = EvaluatePromptImmed();
				_hasEvaluatedPrompt = true;
				}
			}

		/// <summary>
		/// Runs the evaluator without touching the cached prompt. With no evaluator the result is
		/// empty, so Prompt then shows the name.
		/// </summary>
		public string EvaluatePromptImmed() {
			if (_promptEvaluator != null)
				return _promptEvaluator.EvaluateText();
			return string.Empty;
			}

		public Resource Resource {
			get {
				return _resource;
				}
			}		
		
		/// <summary>
		/// The copy keeps the name and the cached prompt but has no evaluator or resource. Calling
		/// EvaluatePrompt on it stores an empty string, after which Prompt shows the name.
		/// </summary>
		public Option MakeSimpleCopy() {
			var result = new Option(null, null, null) {
				_name = this._name,
				_prompt = this._prompt,
				};
			return result;
			}

		#endregion
		}
	}
