// Stand-in for System.Windows.Browser.ScriptableMemberAttribute of the browser plug-in runtime, which
// exposed a .NET member to page script. Here it only marks the member.
namespace System.Windows.Browser
{
	/// <summary>
	/// Marks a member that page script may call.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event, AllowMultiple = false, Inherited = true)]
	public sealed class ScriptableMemberAttribute : Attribute
	{
	}
}
