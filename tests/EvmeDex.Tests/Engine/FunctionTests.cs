/*
 * Checks the engine's expression functions by calling them on an IRuntime the way compiled
 * template code calls them. Start builds an EngineHost for the Functions template, fails the test
 * on any load error and pushes an Unans scope that stays open for the whole test.
 * ListFunctionsOverFilteredSortedRepeat also loads three repeated rows of answers before the
 * calls. CostlyNames drives a REPEAT in the order a template body would: push, pre-repeat text,
 * then for each row the value, inter-repeat text and increment, then pop.
 */
using System;
using System.Text;
using EvmeDex.Server.Engine;
using Xunit;

namespace EvmeDex.Tests.Engine
{
	/// <summary>
	/// Expression functions called through IRuntime, as template code calls them (inside its own Unans scope).
	/// </summary>
	public class FunctionTests
	{
		/// <summary>
		/// Passed where a list function gets no indices, so it works over all rows, as
		/// Count("Items", None) returning 3 shows.
		/// </summary>
		static readonly NumberValue[] None = new NumberValue[0];

		static IRuntime Start(Action<EvmeDex.Server.Engine.Engine> loadAnswers = null)
		{
			var host = new EngineHost("Functions", loadAnswers: loadAnswers);
			Assert.Empty(host.Errors);
			IRuntime rt = host.Engine;
			// Template code makes its calls inside an Unans scope, so one is pushed here and left
			// open; NumberFunctions sets its flag later.
			rt.PushUnans();
			return rt;
		}

		static NumberValue N(double value)
		{
			return new NumberValue(value);
		}

		[Fact]
		public void DateFunctions()
		{
			IRuntime rt = Start();
			// Arguments go day, month, year; 30 February is no date, so it throws, while an
			// unanswered part gives an unanswered date instead.
			Assert.Equal(new DateTime(2024, 2, 29), rt.DateOf(29, 2, 2024).Value);
			Assert.Throws<EvmeDexIntrinsicException>(() => rt.DateOf(30, 2, 2024));
			Assert.False(rt.DateOf(NumberValue.Unanswered, 2, 2024).IsAnswered);
			// YearsFrom counts whole years: 28 February 2024 is a day short of the 24th
			// anniversary of 29 February 2000, giving 23. MonthsFrom gives 1 because 30 March is
			// short of the 31st. DaysFrom, earlier date first, gives 31 + 29 = 60 over January and
			// February of the leap year.
			Assert.Equal(23, rt.YearsFrom(new DateValue(2024, 2, 28), new DateValue(2000, 2, 29)).Value);
			Assert.Equal(1, rt.MonthsFrom(new DateValue(2024, 3, 30), new DateValue(2024, 1, 31)).Value);
			Assert.Equal(60, rt.DaysFrom(new DateValue(2024, 1, 1), new DateValue(2024, 3, 1)).Value);
			// 7 January 2024 is a Sunday, so days of the week count from 1 on Sunday.
			Assert.Equal(1, rt.DayOfWeek(new DateValue(2024, 1, 7)).Value);
		}

		[Fact]
		public void NumberFunctions()
		{
			IRuntime rt = Start();
			// The double nearest 2.675 lies just below it, yet 2.68 is expected. Truncate cuts
			// toward zero, so -2.679 becomes -2.67. A negative place count works left of the
			// point: 1250 rounds to 1300, so halves go away from zero rather than to even, and
			// 1299 truncates to 1200.
			Assert.Equal(2.68, rt.Round(N(2.675), 2).Value);
			Assert.Equal(-2.67, rt.Truncate(N(-2.679), 2).Value);
			Assert.Equal(1300, rt.Round(N(1250), -2).Value);
			Assert.Equal(1200, rt.Truncate(N(1299), -2).Value);
			// The remainder keeps the dividend's sign: -7 = -2 × 3 - 1.
			Assert.Equal(-1, rt.Remainder(-7, 3).Value);
			Assert.Equal(0, rt.Zero(NumberValue.Unanswered).Value);
			// Once the scope's Unans flag is set, Round gives an unanswered result even for an
			// answered argument.
			rt.Unans = true;
			Assert.False(rt.Round(N(1.5), 0).IsAnswered);
		}

		[Fact]
		public void FinancialFunctions()
		{
			IRuntime rt = Start();
			// The last Assert argument is the number of decimal places compared. 1000 at 1% over
			// 12 periods needs 1000 × 0.01 / (1 − 1.01^−12) ≈ 88.8488, paid out so negative; at a
			// zero rate 1000 simply splits into 10 payments of 100. The next four invert this:
			// that payment discounts back to 1000, 1000 grows to 1000 × 1.05^10 ≈ 1628.8946, and
			// Rate and Term recover 0.01 and 12.
			Assert.Equal(-88.8488, rt.Payment(N(0.01), 12, 1000, 0, 0).Value, 4);
			Assert.Equal(-100, rt.Payment(0, 10, 1000, 0, 0).Value, 6);
			Assert.Equal(1000, rt.PresentValue(N(0.01), 12, N(-88.848789), 0, 0).Value, 3);
			Assert.Equal(1628.8946, rt.FutureValue(N(0.05), 10, 0, -1000, 0).Value, 4);
			Assert.Equal(0.01, rt.Rate(12, N(-88.848789), 1000, 0, 0).Value, 4);
			Assert.Equal(12, rt.Term(N(0.01), N(-88.848789), 1000, 0, 0).Value, 4);
		}

		[Fact]
		public void TextFunctions()
		{
			IRuntime rt = Start();
			var text = new TextValue("Hello World");
			// Positions are 1-based: from 7 in "Hello World" the rest is "World", the count being
			// clipped at the end, and a start past the end gives "". First likewise returns the
			// whole text when asked for more characters than it has.
			Assert.Equal("World", rt.Mid(text, 7, 10).Value);
			Assert.Equal("", rt.Mid(text, 20, 2).Value);
			Assert.Equal("Hello World", rt.First(text, 50).Value);
			Assert.Equal("ld", rt.Last(text, 2).Value);
			// "O" matches lowercase "o", so case is ignored; with false the result is 5, the "o"
			// of Hello, with true it is 8, the "o" of World, and no match gives 0.
			Assert.Equal(5, rt.Position(text, new TextValue("O"), new TrueFalseValue(false)).Value);
			Assert.Equal(8, rt.Position(text, new TextValue("O"), TrueFalseValue.True).Value);
			Assert.Equal(0, rt.Position(text, new TextValue("x"), new TrueFalseValue(false)).Value);
			// The last argument limits the replacements to one, so only the first "-" changes.
			Assert.Equal("a+b-c", rt.Replace(new TextValue("a-b-c"), new TextValue("-"), new TextValue("+"), 1).Value);
			// Tabs count as white space to trim, as spaces do.
			Assert.Equal("x", rt.Trim(new TextValue(" \tx  ")).Value);
			Assert.False(rt.Mid(TextValue.Unanswered, 1, 1).IsAnswered);
		}

		[Fact]
		public void ListFunctionsOverFilteredSortedRepeat()
		{
			IRuntime rt = Start(e =>
			{
				string[] names = { "Pen", "Lamp", "Desk" };
				double[] prices = { 5, 20, 100 };
				string[][] tags = { new[] { "Red" }, new[] { "Blue", "Red" }, new[] { "Green" } };
				for (int i = 0; i < 3; i++)
				{
					e.LoadAnswerValue("Item Name", new TextValue(names[i]), i);
					e.LoadAnswerValue("Item Price", new NumberValue(prices[i]), i);
					e.LoadAnswerValue("Item Tags", new MultipleChoiceValue(tags[i]), i);
				}
			});
			// Without indices Count gives the number of rows; index 2 picks the second row, whose
			// Blue and Red give 2, so indices here are 1-based. SumNum adds 5 + 20 + 100.
			Assert.Equal(3, rt.Count("Items", None).Value);
			Assert.Equal(2, rt.Count("Item Tags", new NumberValue[] { 2 }).Value);
			Assert.Equal(125, rt.SumNum("Item Price", None).Value);
			// Union keeps Red from row 1 and adds only Blue from row 2, dropping the repeated Red.
			Assert.Equal(new[] { "Red", "Blue" }, rt.Union("Item Tags", new NumberValue[] { 1 }, "Item Tags", new NumberValue[] { 2 }).Choices);
			// The Costly filter keeps Lamp and Desk and the sort by name puts Desk first; sorting
			// before or after filtering must give the same text.
			Assert.Equal("Desk and Lamp", CostlyNames(rt, false));
			Assert.Equal("Desk and Lamp", CostlyNames(rt, true));
		}

		/// <summary>
		/// «REPEAT Items FILTER Costly SORT Item Name»«Item Name»«END REPEAT» with list format "a, b and c".
		/// </summary>
		static string CostlyNames(IRuntime rt, bool sortFirst)
		{
			var sb = new StringBuilder();
			// Sets the list format, an ascending sort on Item Name and the Costly filter;
			// sortFirst decides whether sorting comes before filtering.
			rt.PushRpt("Items", "a, b and c", "Item Name", SortDirection.Ascending, null, SortDirection.None, "Costly", sortFirst);
			rt.AppendPreRepeatText(sb);
			// The inter-repeat text after each row comes from the format: " and " after Desk,
			// nothing after Lamp, the last row; IncRpt moves GetVarValue on to the next row's
			// answers.
			for (int i = 0; i < rt.TopRptCnt.Value; i++)
			{
				sb.Append(rt.GetVarValue<TextValue>("Item Name").Value);
				rt.AppendInterRepeatText(sb);
				rt.IncRpt();
			}
			// PopRpt closes the repeat pushed above, leaving the runtime's repeat stack as it was
			// before.
			rt.PopRpt();
			return sb.ToString();
		}
	}
}
