// Stand-in for System.Windows.Browser.HtmlWindow of the browser plug-in runtime: the page's window object.
// Its global variables are the properties the host side sets; Eval only looks up such a global by name;
// Confirm answers what the host side set instead of asking a user.
namespace System.Windows.Browser
{
	/// <summary>
	/// The page's window: global variables, Eval of a global's name, and the confirm box.
	/// </summary>
	public class HtmlWindow : ScriptObject
	{
		/// <summary>
		/// What Confirm answers (the user's OK or Cancel).
		/// </summary>
		public bool ConfirmAnswer { get; set; }

		/// <summary>
		/// Evaluates a script expression; only the name of a global (a property of the window) is understood.
		/// </summary>
		public object Eval(string code)
		{
			return GetProperty(code.Trim());
		}

		public bool Confirm(string confirmText)
		{
			return ConfirmAnswer;
		}
	}
}
