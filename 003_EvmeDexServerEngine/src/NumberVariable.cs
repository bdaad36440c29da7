/*
 * Holds a number variable's display and range settings on top of the shared Variable settings
 * passed to the base constructor. CheckMinMax then tests a NumberValue against Min and Max, using
 * DecimalPlaces to adjust the number before comparing.
 */
using System;

namespace EvmeDex.Server.Engine
{
	public class NumberVariable : Variable
	{
		#region Informational properties

		/// <summary>
		/// Passed to NumberValue.FudgeDouble in CheckMinMax, so it affects how a value is adjusted
		/// before the range comparison.
		/// </summary>
		private int _decimalPlaces;
		public int DecimalPlaces
		{
			get
			{
				return _decimalPlaces;
			}
		}

		private string _currencySymbol;
		public string CurrencySymbol
		{
			get
			{
				return _currencySymbol;
			}
		}

		/// <summary>
		/// A value of 0.0 means no lower bound, unless Max is nonzero.
		/// </summary>
		private double _min;
		public double Min
		{
			get
			{
				return _min;
			}
		}

		/// <summary>
		/// A value of 0.0 turns off the upper check; any nonzero value also turns on the lower
		/// check, even when Min is 0.0.
		/// </summary>
		private double _max;
		public double Max
		{
			get
			{
				return _max;
			}
		}

		#endregion

		#region Constructors

		public NumberVariable(string name,
			TextEvaluator titleEvaluator,
			Dialog parent,
			TextEvaluator promptEvaluator,
			Resource resource,
			FieldWidth fieldWidth,
			Int32 fieldWidthValue,
			ColumnWidth columnWidth,
			Int32 columnWidthValue,
			Boolean askAutomatically,
			Boolean saveAnswer,
			Boolean warnIfUnanswered,
			AutoInterviewAction autoInterviewAction,
			string defFormat,
			string defUnansText,
			char defFillChar,
			Int32 defFieldWidth,
			MergeAlignment defAlignment,
			Int32 decimalPlaces,
			string currencySymbol,
			Double min,
			Double max) : base (	name,
									titleEvaluator,
									parent,
									promptEvaluator,
									resource,
									fieldWidth,
									fieldWidthValue,
									columnWidth,
									columnWidthValue,
									askAutomatically,
									saveAnswer,
									warnIfUnanswered,
									autoInterviewAction,
									defFormat,
									defUnansText,
									defFillChar,
									defFieldWidth,
									defAlignment)
		{
			_decimalPlaces = decimalPlaces;
			_currencySymbol = currencySymbol;
			_min = min;
			_max = max;
		}

		#endregion

		//Performs basic min/max range checks
		//		answer must be answered
		//		answer must be a number (not NaN or infinity)
		//		answer must be greater than or equal to Min
		//		answer must be less than or equal to Max
		public NumberValidationResult CheckMinMax(NumberValue value)
		{
			// An unanswered value passes without any range test.
			if (value.IsAnswered == false)
				return NumberValidationResult.Valid;

			if (Double.IsNaN(value.Value) || Double.IsInfinity(value.Value))
				return NumberValidationResult.ErrorNotANumber;

			// For example, Min=0 and Max=10 check both bounds, so -1 fails. Min=5 and Max=0 check
			// only the lower bound. Min=0 and Max=0 skip range checks entirely.
			Boolean checkMax = Max == 0.0 ? false : true;
			Boolean checkMin = checkMax || Min != 0.0;

			if (!checkMin && !checkMax)
				return NumberValidationResult.Valid;

			// The comparisons below use this adjusted value, not the raw value.
			double fudged = NumberValue.FudgeDouble(value.Value, DecimalPlaces, true);

			if (checkMin && checkMax && (fudged < Min || fudged > Max))
				return NumberValidationResult.ErrorOutOfRange;
			if (checkMax && fudged > Max)
				return NumberValidationResult.ErrorTooBig;
			// Reached only when Max is 0.0 and Min is nonzero. For example, with Min=5, an answer
			// of 3 gives ErrorTooSmall and 100 is valid.
			if (checkMin && fudged < Min)
				return NumberValidationResult.ErrorTooSmall;

			return NumberValidationResult.Valid;
		}

		public override DialogItemType Type
		{
			get { return DialogItemType.NumberVariable; }
		}

		public override ValueType ValueType
		{
			get { return ValueType.Number; }
		}
	}
}
