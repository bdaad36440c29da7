/*
 * Formats pair a Component name and title evaluator with a text string that is fixed at
 * construction and exposed read-only. Each value kind has its own Format subclass that adds
 * nothing but its type, so the kind is told apart by class. MultipleChoiceFormat also holds an
 * ordered list of TextEvaluator choices, which are evaluated one at a time by index or enumerated
 * in list order.
 */
using System;
using System.Collections.Generic;

namespace EvmeDex.Server.Engine
{
    public abstract class Format : Component
    {
        private string _text;

        public Format(string name, TextEvaluator titleEvaluator, string text)
            : base(name, titleEvaluator)
        {
            _text = text;
        }

        public string Text
        {
            get
            {
                return _text;
            }
        }
    }

    public class TextFormat : Format
    {
        public TextFormat(string name, TextEvaluator titleEvaluator, string text)
            : base(name, titleEvaluator, text)
        {
        }
    }

    public class NumberFormat : Format
    {
        public NumberFormat(string name, TextEvaluator titleEvaluator, string text)
            : base(name, titleEvaluator, text)
        {
        }
    }

    public class DateFormat : Format
    {
        public DateFormat(string name, TextEvaluator titleEvaluator, string text)
            : base(name, titleEvaluator, text)
        {
        }
    }

    public class TrueFalseFormat : Format
    {
        public TrueFalseFormat(string name, TextEvaluator titleEvaluator, string text)
            : base(name, titleEvaluator, text)
        {
        }
    }

    /// <summary>
    /// The caller's list reference is kept, so later changes to that list show up in Count,
    /// EvaluateChoice and enumeration.
    /// </summary>
    public class MultipleChoiceFormat : Format, IEnumerable<TextEvaluator>
    {
        private List<TextEvaluator> _list;

        public MultipleChoiceFormat(string name, TextEvaluator titleEvaluator, string text, List<TextEvaluator> list)
            : base(name, titleEvaluator, text)
        {
            _list = list;
        }

        /// <summary>
        /// Valid indices run from 0 to Count - 1, so with three choices an index of 3 or -1 throws
        /// ArgumentOutOfRangeException before the list is read.
        /// </summary>
        public string EvaluateChoice(int index)
        {
            if (index < 0 || index >= _list.Count)
                throw new ArgumentOutOfRangeException("index");

            // A null entry is allowed and stands for a choice with empty text, so callers get
            // string.Empty instead of a NullReferenceException.
            if (_list[index] == null)
                return string.Empty;

            return _list[index].EvaluateText();
        }

        public int Count
        {
            get
            {
                return _list.Count;
            }
        }

        #region IEnumerable<TextEvaluator> Members

        /// <summary>
        /// Both enumerators come straight from the list, so null entries are yielded as null,
        /// unlike in EvaluateChoice.
        /// </summary>
        public IEnumerator<TextEvaluator> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        #endregion
    }

    public class GroupFormat : Format
    {
        public GroupFormat(string name, TextEvaluator titleEvaluator, string text)
            : base(name, titleEvaluator, text)
        {
        }
    }
}
