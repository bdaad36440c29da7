// Stand-in helper (stubs/DesktopApplication), not a type of the desktop application: makes the stand-ins of
// its COM classes COM objects to the runtime, so Marshal.ReleaseComObject works on them under Mono.
using System.Runtime.InteropServices;

namespace EvmeDex
{
	/// <summary>
	/// The imported class Mono needs before it treats an object as a COM object.
	/// </summary>
	[ComImport, Guid("7cac2f73-f1b2-46ad-a4f9-7d705709b04a")]
	public class DesktopComImport
	{
	}

	/// <summary>
	/// Base of the stand-in COM classes. Each subclass registers, in its static constructor, a creation
	/// callback giving Mono an IUnknown (ExtensibleClassFactory); its members are plain managed code, so a
	/// COMException keeps its message. Mono prints a harmless "cant resolve internal call to
	/// DesktopComImport::.ctor" warning once per process.
	/// </summary>
	public abstract class DesktopComObject : DesktopComImport
	{
	}
}
