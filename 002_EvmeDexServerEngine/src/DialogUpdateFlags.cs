/*
 * Reports, as uint bit flags, which parts of a dialog or its outline node changed. Each single bit
 * names one change. The composite members group those bits so a caller can test a whole category
 * with one bitwise AND.
 */
using System;

namespace EvmeDex.Server.Engine
{
	/// <summary>
	/// Specifies what parts of the dialog have changed as a result of a call to Interview.ChangeCurrentDialog or 
	/// Interview.SetSameAs.
	/// </summary>
	/// <remarks>See also InterfaceUpdateFlags and RepaintFlags.</remarks>
	[Flags]
	public enum DialogUpdateFlags : uint
	{
		None			= 0,
		UserAnswer		= 0x00000001,
		ScriptAnswer	= 0x00000002,
		RequiredAnswer	= 0x00000004,
		RepeatAnswer	= 0x00000008,
		Gray			= 0x00000010,
		Hidden			= 0x00000020,
		Required		= 0x00000040,
		SetByDialogScript = 0x00000080,
		AddClear		= 0x00000100,
		Prompt			= 0x00000200,
		Title			= 0x00000400,
		NodeTitle		= 0x00000800,
		ChildCount		= 0x00001000,
		NodeChildCount  = 0x00002000,
		NewlyAdded		= 0x00004000,
		NodeNewlyAdded  = 0x00008000,
		AnsweredStatus	= 0x00010000,
		NodeAnsStatus	= 0x00020000,
		NodeRequired	= 0x00040000,
		NodeEnabled		= 0x00080000,
		Progress		= 0x00100000,
		AddButtonRefresh = 0x00200000,
		NodeError			= 0x00400000,
		HasError			= 0x00800000,

		/// <summary>
		/// HasError is part of AnswerRelated, so a change in validation error state counts as an
		/// answer change.
		/// </summary>
		AnswerRelated	= UserAnswer | ScriptAnswer | RepeatAnswer | RequiredAnswer | HasError,
		StatusRelated	= NodeAnsStatus | NodeRequired | NodeEnabled | Progress | NodeError,
		/// <summary>
		/// OutlineRelated includes StatusRelated, so testing it also catches node status,
		/// enablement, progress and error bits.
		/// </summary>
		OutlineRelated	= NodeTitle | NodeChildCount | StatusRelated,

		DialogContentRelated = ScriptAnswer | RequiredAnswer | RepeatAnswer | Gray | Hidden | Required | SetByDialogScript | AddClear | Prompt,
		DialogRelated	= DialogContentRelated | Title | AddButtonRefresh | HasError,
		SinglePageRelated = DialogRelated | ChildCount,
		AllOutlineRelated = OutlineRelated | NodeNewlyAdded,
		/// <summary>
		/// Adds UserAnswer, ChildCount, NewlyAdded and AnsweredStatus, which DialogContentRelated
		/// leaves out.
		/// </summary>
		AllDialogRelated  = DialogRelated | UserAnswer | ChildCount | NewlyAdded | AnsweredStatus,

		/// <summary>
		/// Sets every bit of the uint, including the bits above HasError that no named flag uses.
		/// </summary>
		All				= 0xffffffff
	}
}
