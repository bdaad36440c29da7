// Stand-in for System.Windows.Visibility of the browser plug-in runtime (on .NET Framework it lives in
// PresentationCore, which Mono does not have).
namespace System.Windows
{
	/// <summary>
	/// Whether an element is shown.
	/// </summary>
	public enum Visibility
	{
		Visible = 0,
		Collapsed = 1
	}
}
