using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace EvmeDex.Server.Engine {
	/// <summary>
	/// Every answer of an interview, keyed by variable name and value type, in the order they
	/// were created.
	/// </summary>
	public class AnswerSet {

		#region Data Members

		private Dictionary<string, Answer> _answers;
		private List<Answer> _order;
		private string _dtd;

		#endregion

		#region Constructor

		public AnswerSet() {
			_answers = new Dictionary<string, Answer>(StringComparer.Ordinal);
			_order = new List<Answer>();
		}

		#endregion

		#region Events

		/// <summary>
		/// Raised for every change reported by the answers of this set. A null VariableName means
		/// that any answer may have changed.
		/// </summary>
		public event EventHandler<AnswerChangedEventArgs> AnswerChanged;

		#endregion

		#region Public Properties

		/// <summary>
		/// The DTD text written as the internal subset of the answer file's DOCTYPE; none is
		/// written while it is null or empty.
		/// </summary>
		public string DTD {
			set { _dtd = value; }
		}

		#endregion

		#region Public Methods

		public bool TryGetAnswer(string name, ValueType type, out Answer answer) {
			return _answers.TryGetValue(Key(name, type), out answer);
		}

		/// <summary>
		/// Creates and registers an empty answer for values of type T, replacing any answer of the
		/// same name and type.
		/// </summary>
		public Answer CreateAnswer<T>(string name) where T : IValue {
			Answer answer = Answer.Create<T>(this, name);
			string key = Key(name, answer.ValueType);
			Answer old;
			if (_answers.TryGetValue(key, out old)) {
				_order.Remove(old);
			}
			_answers[key] = answer;
			_order.Add(answer);
			return answer;
		}

		/// <summary>
		/// Removes every answer, keeping the subscribers and the DTD.
		/// </summary>
		internal void Clear() {
			_answers.Clear();
			_order.Clear();
		}

		public void OnAnswerChanged(string name, int[] indices, ValueChangeType changeType) {
			EventHandler<AnswerChangedEventArgs> handler = AnswerChanged;
			if (handler != null) {
				handler(this, new AnswerChangedEventArgs(name, indices, changeType));
			}
		}

		/// <summary>
		/// The answer file: an AnswerSet element holding every answer whose Save is true, as UTF-8
		/// XML text, starting with a byte order mark character when includeBOM is true.
		/// </summary>
		public string GetXMLString(bool includeBOM) {
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Encoding = new UTF8Encoding(includeBOM);
			settings.Indent = true;
			using (MemoryStream stream = new MemoryStream()) {
				using (XmlWriter writer = XmlWriter.Create(stream, settings)) {
					writer.WriteStartDocument();
					if (!string.IsNullOrEmpty(_dtd)) {
						writer.WriteDocType("AnswerSet", null, null, _dtd);
					}
					writer.WriteStartElement("AnswerSet");
					foreach (Answer answer in _order) {
						if (answer.Save) {
							answer.WriteXml(writer);
						}
					}
					writer.WriteEndElement();
					writer.WriteEndDocument();
				}
				// GetString keeps a leading byte order mark as the character U+FEFF.
				return Encoding.UTF8.GetString(stream.ToArray());
			}
		}

		#endregion

		#region Private Methods

		private static string Key(string name, ValueType type) {
			return ((int)type).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + name;
		}

		#endregion

	}
}
