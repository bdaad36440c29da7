/*
 * Declares the operations that script code calls on a running interview, grouped into interview
 * state, built-in functions, boolean operators and commands on variables. Variables are addressed
 * by name plus an array of NumberValue indices, so the same call can reach plain and indexed
 * variables. Several members are declared as Push/Pop and Begin/End pairs, and the Pop and End
 * members take no arguments. Most results are IValue types such as NumberValue, TextValue or
 * TrueFalseValue, so one call's result can feed straight into another.
 */
using System;
using System.Text;

namespace EvmeDex.Server.Engine
{
    public interface IRuntime
    {
        #region Interview

        /// <summary>
        /// Being generic over IValue lets callers get a typed result such as NumberValue without a
        /// cast, and because indices is params, a call with no indices passes an empty array.
        /// </summary>
        T GetVarValue<T>(string varName, params NumberValue[] indices) where T : IValue;

        T GetVarValueAllowUnans<T>(string varName, params NumberValue[] indices) where T : IValue;

        /// <summary>
        /// The value comes before the indices because a params array must be the last parameter.
        /// </summary>
        void SetVarValue<T>(string varName, T value, params NumberValue[] indices) where T : IValue;

        void DefaultVarValue<T>(string varName, T value, params NumberValue[] indices) where T : IValue;

        void IncVarValue(string varName, params NumberValue[] indices);

        void DecVarValue(string varName, params NumberValue[] indices);

        void MergeVar(string varName, params NumberValue[] indices);

        /// <summary>
        /// Unlike the value accessors, this takes no indices, only a flag for repeated asking.
        /// </summary>
        void AskVar(string varName, bool isRepeated);

        void PushUnans();

        void PopUnans();

        bool Unans { get; set;  }

        /// <summary>
        /// Two sort keys each carry their own SortDirection, and SortDirection.None is a valid
        /// value for either key.
        /// </summary>
        void PushRpt(string dialogName, string format, string sort1, SortDirection sortDirection1, string sort2, SortDirection sortDirection2, string filter, bool sortFirst);

        void PopRpt();

        void IncRpt();

        /// <summary>
        /// Both the index and the count are NumberValue, so they can be used directly in script
        /// arithmetic.
        /// </summary>
        NumberValue TopRptNdx { get; }

        NumberValue TopRptCnt { get; }
        
        bool InRpt { get; }

        /// <summary>
        /// This returns a new TextValue, while the three Append members that follow write into a
        /// caller's StringBuilder and return nothing.
        /// </summary>
        TextValue AppendResultInterRepeatText(TextValue textValue);

        void AppendPreRepeatText(StringBuilder sb);

        void AppendInterRepeatText(StringBuilder sb);

        void AppendPostRepeatText(StringBuilder sb);

        void PushScript(string varName, ScriptType scriptType);

        void PopScript();

        bool ProcessTemplate(string templateName, string assemblyName);

        void ProcessVariableInsert(TextValue textValue, bool isTemplate);

        void BeginInsertTracking();

        void EndInsertTracking();

        /// <summary>
        /// The level is a plain int, while the stored value is a NumberValue.
        /// </summary>
        NumberValue GetPN(int level);

        void SetPN(int level, NumberValue numberValue);

        /// <summary>
        /// Both separators default to '\0' when omitted, so a call that passes only a language
        /// gives that character for each.
        /// </summary>
        void SetLanguage(string language, char thousandsSeparator = '\0', char decimalSeparator = '\0');

        TextValue Language { get; }

        NumberValue DlgAt(string dialogName);
        
        /// <summary>
        /// This property is write-only, with no getter.
        /// </summary>
        bool AskNone { set; }

        UnansweredValue SetUnanswered();

        /// <summary>
        /// The type argument T fixes the value kind being formatted, alongside the variable name,
        /// field text and a MergeFormat.
        /// </summary>
        string FormatValue<T>(T value, string varName, string fieldText, MergeFormat mergeFormat)  where T : IValue;

        #endregion

        #region Functions

        NumberValue AbsoluteValue(NumberValue numberValue);

        NumberValue Age(DateValue dateValue);

        TrueFalseValue Answered(IValue val);

        /// <summary>
        /// In this region indices is a plain array, not params, so callers must pass an array,
        /// possibly an empty one.
        /// </summary>
        TrueFalseValue Answered(string varName, NumberValue[] indices);

        NumberValue Count(string varName, NumberValue[] indices);

        DateValue DateOf(NumberValue day, NumberValue month, NumberValue year);

        NumberValue DayOf(DateValue dateValue);

        NumberValue DayOfWeek(DateValue dateValue);

        NumberValue DaysFrom(DateValue dateValue1, DateValue dateValue2);

        TextValue First(TextValue textValue, NumberValue numberValue);

        TextValue Format<T>(T value, TextValue textValue)  where T : IValue;

        NumberValue Integer(TextValue textValue);

        TextValue Last(TextValue textValue, NumberValue numberValue);

        NumberValue Length(TextValue textValue);

        NumberValue Max(NumberValue numberValue1, NumberValue numberValue2);

        TextValue Mid(TextValue textValue, NumberValue numberValue1, NumberValue numberValue2);

        NumberValue Min(NumberValue numberValue1, NumberValue numberValue2);
        
        NumberValue MonthOf(DateValue dateValue);

        NumberValue MonthsFrom(DateValue dateValue1, DateValue dateValue2);

        TextValue Other(string varName, NumberValue[] indices);

        NumberValue Position(TextValue textValue1, TextValue textValue2, TrueFalseValue trueFalseValue);

        NumberValue Power(NumberValue numberValue1, NumberValue numberValue2);
        
        NumberValue Exp(NumberValue numberValue);

        NumberValue Ln(NumberValue numberValue);

        NumberValue Log(NumberValue numberValue);

        NumberValue Sqrt(NumberValue numberValue);

        NumberValue Floor(NumberValue numberValue);

        NumberValue Ceiling(NumberValue numberValue);

        /// <summary>
        /// The five financial functions share one five-number signature with unnamed parameters, so
        /// each argument's meaning follows only from its position in the call.
        /// </summary>
        NumberValue FutureValue(NumberValue numberValue1, NumberValue numberValue2, NumberValue numberValue3, NumberValue numberValue4, NumberValue numberValue5);

        NumberValue PresentValue(NumberValue numberValue1, NumberValue numberValue2, NumberValue numberValue3, NumberValue numberValue4, NumberValue numberValue5);

        NumberValue Rate(NumberValue numberValue1, NumberValue numberValue2, NumberValue numberValue3, NumberValue numberValue4, NumberValue numberValue5);

        NumberValue Term(NumberValue numberValue1, NumberValue numberValue2, NumberValue numberValue3, NumberValue numberValue4, NumberValue numberValue5);

        NumberValue Payment(NumberValue numberValue1, NumberValue numberValue2, NumberValue numberValue3, NumberValue numberValue4, NumberValue numberValue5);

        NumberValue Remainder(NumberValue numberValue1, NumberValue numberValue2);

        TextValue Replace(TextValue textValue1, TextValue textValue2, TextValue textValue3, NumberValue numberValue);

        NumberValue Round(NumberValue numberValue1, NumberValue numberValue2);

        TextValue Selection(string varName, NumberValue[] indices, NumberValue numberValue);

        TextValue Space(TextValue textValue1, TextValue textValue2);

        TextValue Strip(TextValue textValue1, TextValue textValue2, TrueFalseValue trueFalseValue1, TrueFalseValue trueFalseValue2);

        TextValue Trim(TextValue textValue);

        NumberValue SumNum(string varName, NumberValue[] indices);

        DateValue Today();

        NumberValue Truncate(NumberValue numberValue1, NumberValue numberValue2);

        /// <summary>
        /// Each variable carries its own index array, so the two operands can sit at different
        /// repeat positions.
        /// </summary>
        MultipleChoiceValue Union(string varName1, NumberValue[] indices1, string varName2, NumberValue[] indices2);

        /// <summary>
        /// The third argument has the same type T as the result.
        /// </summary>
        T Value<T>(string varName, NumberValue[] indices, T value)  where T : IValue;

        NumberValue YearOf(DateValue dateValue);

        NumberValue YearsFrom(DateValue dateValue1, DateValue dateValue2);

        NumberValue Zero(NumberValue numberValue);

        #endregion

        #region Boolean opreators

        TrueFalseValue Contains(TextValue textValue1, TextValue textValue2);

        TrueFalseValue StartsWith(TextValue textValue1, TextValue textValue2);

        TrueFalseValue EndsWith(TextValue textValue1, TextValue textValue2);

        TrueFalseValue IsEmpty(TextValue textValue);

        /// <summary>
        /// The right operand is passed as a TrueFalseDelegate, so it is computed only if the
        /// implementation invokes it, which allows short-circuit evaluation.
        /// </summary>
        TrueFalseValue LogicalOR(TrueFalseValue leftOperand, TrueFalseDelegate rightOperandDelegate);

        /// <summary>
        /// As with LogicalOR, the right side is deferred behind a delegate rather than evaluated
        /// before the call.
        /// </summary>
        TrueFalseValue LogicalAND(TrueFalseValue leftOperand, TrueFalseDelegate rightOperandDelegate);

        #endregion

        #region LHS commands

        //LHS interface commands
        void Add(TextEvaluator textEvaluator, string varName);

        void Clear(string varName);

        void Erase(string varName);

        void SetLimit(string varName, NumberValue numberValue);

        /// <summary>
        /// GrayVar, HideVar, ConcealVar and OmitVar each take a bool setting, so one call can
        /// switch the state on or off.
        /// </summary>
        void GrayVar(string varName, bool setting);

        void HideVar(string varName, bool setting);

        void ConcealVar(string varName, bool setting);

        void OmitVar(string varName, bool setting);

        void RequireVar(string varName);

        /// <summary>
        /// The error text arrives as a TextValue, so it can be the result of a script expression.
        /// </summary>
        void SetError(TextValue errorText);

        #endregion
    }
}
