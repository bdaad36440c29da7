/*
 * Enumerations shared across the engine for interview behaviour, dialog layout, link display, data
 * sources, scripts and value types. Three are marked [Flags] and take bitwise combinations of
 * their members. The others are plain values numbered from zero in declaration order, so the first
 * member of each is what default(T) and an unset field of that type hold. For example,
 * default(BackfillType) is BackfillNever.
 */
using System;

namespace EvmeDex.Server.Engine
{
    public enum AutoInterviewAction 
    {
        Gray,
        Hide,
        Ignore
    }

    public enum BackfillType
    {
        BackfillNever,
        BackfillAlways,
        BackfillPrompt,
        BackfillDoNotAllow
    }

    public enum ColumnWidth
    {
        Calculated,
        AtLeast
    }

    public enum DataSourceType
    {
        CurrentAnswerFile,
        AnswerFile,
        DatabaseComponent,
        Custom
    }

    /// <summary>
    /// Members are numbered 0 through 14 in declaration order, so inserting one in the middle
    /// shifts every later value, which matters wherever the number is stored or compared.
    /// </summary>
    public enum DialogItemType
    {
        TextVariable,
        NumberVariable,
        DateVariable,
        TrueFalseVariable,
        MultipleChoiceVariable,
        ComputedVariable,
        Dialog,
        TextDialogElement,
        HorizontalDividerDialogElement,
        VerticalSpacingDialogElement,
        ScriptLinkDialogElement,
        WebLinkDialogElement,
        ImageDialogElement,
        False,          // no component has this type; read only as a switch label beside True
        HiddenBoolean,  // a true/false item kept out of map names and answer-source columns; no component has this type
    }

    public enum DisplayTextIn 
    {
        All,
        Spreadsheet,
        EditRow
    }

    public enum FieldWidth
    {
        Default,
        Full,
        Calculated,
        Exact
    }

    /// <summary>
    /// Desktop = 1 and Server = 2 are distinct bits, so Desktop | Server gives 3 for a link shown
    /// in both environments.
    /// </summary>
    [Flags]
    public enum LinkDisplayEnvironment
    {
        Desktop = 1,
        Server = 2
    }

    /// <summary>
    /// Text | Image gives 3, a style with both parts, while 0 matches no named member.
    /// </summary>
    [Flags]
    public enum LinkDisplayStyle
    {
        Text = 1,
        Image = 2
    }

    public enum LinkDisplayType
    {
        Button,
        Hyperlink
    }

    public enum MergeAlignment
    {
        Left,
        Right
    }

    public enum MultipleChoiceStyle 
    {
        RadioButtons,
        RadioButtonGrid,
        SingleSelList,
        Combobox,
        Checkboxes,
        CheckboxGrid,
        MultipleSelList,
        TabButtons
    }

    /// <summary>
    /// Unknown is 0, so an unassigned Period reads as Unknown rather than as a real unit.
    /// </summary>
    public enum Period
    {
        Unknown,
        Days,
        Months,
        Years
    }

    public enum PromptPosition
    {
        Top,
        Left,
        Automatic
    }

    public enum RepeatType
    {
        None,
        Series,
        Spreadsheet,
        DynamicDialog   // a repeat that is not available for navigation
    }

    public enum ResourceLocation
    {
        ResourcePane,
        Window,
        PopupWindow
    }

    public enum ResourceType
    {
        Text,
        Url
    }

    public enum ScriptType
    {
        Computation,
        Dialog,
        AskProperty,
        DoNotAskProperty
    }

    /// <summary>
    /// None is 0 and is therefore the default for an unset direction.
    /// </summary>
    public enum SortDirection
    {
        None,
        Ascending,
        Descending
    }

    public enum TrueFalseGroupType
    {
        None,
        SingleSelect,
        MultipleSelect
    }

    /// <summary>
    /// Unknown is 0, so an unassigned ValueType reads as Unknown rather than as a real kind.
    /// </summary>
    public enum ValueType
    {
        Unknown,
        Text,
        Number,
        Date,
        TrueFalse,
        MultipleChoice,
        Other
    }

    /// <summary>
    /// Default is 0, which is the empty set: HasFlag(Default) is true for every value, and
    /// OnPreviousLine | Wide gives 3.
    /// </summary>
    [Flags]
    public enum VariablePlacement
    {
        Default = 0,
        OnPreviousLine = 1,
        Wide = 2
    }

    public enum Justification
    {
        Left,
        Center,
        Right
    }
}
