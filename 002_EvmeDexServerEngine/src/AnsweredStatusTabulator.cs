/*
 * Tallies the variables under one interview node as explicitly answered, implicitly answered or
 * unanswered, and keeps flags for required-but-unanswered items and error text. Only items that
 * are required or warn when unanswered change the counters. Purely optional items only set flags,
 * so they can make a node read as answered or partially answered without adding to any count.
 * Callers reset a node's tabulator, feed it one Inc call per item, and then fold each child's
 * tabulator into its parent with Aggregate.
 */
using System;

namespace EvmeDex.Server.Engine
{
    public struct AnsweredStatusTabulator
    {
        #region Enums

        /// <summary>
        /// The properties named "This" test only the node's own bits. The other properties also
        /// test the Descendant bits, which only Aggregate sets.
        /// </summary>
        [Flags()]
        private enum Flags
        {
            None = 0,
            OptionalAnswered = 0x1,
            OptionalAnsweredImplicitly = 0x2,
            RequiredUnanswered = 0x4,
            DescendantRequiredUnanswered = 0x8,
            HasErrorText = 0x10,
            DescendantHasErrorText = 0x20,
        }
        #endregion

        #region Fields

        /// <summary>
        /// Each counter only counts items that are required or warn when unanswered. Optional items
        /// are recorded through _flags alone.
        /// </summary>
        private int _explicitlyAnswered;
        private int _implicitlyAnswered;
        private int _unanswered;
        private Flags _flags;
        #endregion

        #region Methods

        public void Reset()
        {
            // Because Flags.None is zero, this leaves the struct equal to its default value.
            _explicitlyAnswered = _implicitlyAnswered = _unanswered = 0;
            _flags = Flags.None;
        }


        public void IncAnswered(bool warnIfUnanswered, bool required, bool groupedFalse)
        {
            // Example: IncAnswered(false, false, false) only sets OptionalAnswered. AnsweredCount
            // stays 0, but IsAnswered becomes true.
            if (warnIfUnanswered || required)
            {
                if (groupedFalse)
                {
                    _implicitlyAnswered++;
                }
                else
                {
                    _explicitlyAnswered++;
                }
            }
            else
            {
                if (groupedFalse)
                {
                    _flags |= Flags.OptionalAnsweredImplicitly;
                }
                else
                {
                    _flags |= Flags.OptionalAnswered;
                }
            }
        }

        public void SetError()
        {
            _flags |= Flags.HasErrorText;
        }


        public void IncUnanswered(bool warnIfUnanswered, bool required)
        {
            // An optional unanswered item is ignored entirely. It therefore never lowers Status
            // from Answered to PartiallyAnswered.
            if (warnIfUnanswered || required)
            {
                _unanswered++;    // Track number of unanswered variables
                if (required)
                {
                    _flags |= Flags.RequiredUnanswered;
                }
            }
        }


        public void ClearRequired()
        {
            // Clears only this node's own bit. DescendantRequiredUnanswered stays set, so
            // IsUnansweredRequired can still be true.
            _flags &= ~Flags.RequiredUnanswered;
        }


        public void ClearError()
        {
            _flags &= ~Flags.HasErrorText;
        }


        public bool IsAnswered
        {
            // Implicitly answered items (groupedFalse) do not count here. Only explicit answers or
            // an optional answer make the node answered.
            get { return _explicitlyAnswered > 0 || ((_flags & Flags.OptionalAnswered) != 0); }
        }

        public AnsweredStatus Status
        {
            get
            {
                // A freshly reset tabulator reports Answered, because nothing is unanswered.
                // Example: with 2 unanswered and only OptionalAnsweredImplicitly set, the result
                // is PartiallyAnswered.
                if (_unanswered == 0)
                {
                    return AnsweredStatus.Answered;
                }

                if (_explicitlyAnswered > 0 || _implicitlyAnswered > 0 || (_flags & (Flags.OptionalAnswered | Flags.OptionalAnsweredImplicitly)) != Flags.None)
                {
                    return AnsweredStatus.PartiallyAnswered;
                }

                return AnsweredStatus.Unanswered;
            }
        }


        public bool IsAllAnswered
        { 
            get { return _unanswered == 0; }
        }

        /// <summary>
        /// When some counted item is unanswered, this falls back to scanning the node's items. It
        /// returns false only for an unanswered item that is not a none-of-the-above item and still
        /// wants an answer.
        /// </summary>
        public bool IsAllWantedAnswered(InterviewNode node)
        {
            if (IsAllAnswered)
            {
                return true;
            }

            foreach (DialogItemNode item in node.ItemNodes)
            {
                if (!item.NoneOfTheAbove && !item.IsAnswered && item.WantsAnswer())
                {
                    return false;
                }
            }

            return true;
        }

        public bool IsUnansweredRequired
        {
            get { return (_flags & (Flags.RequiredUnanswered | Flags.DescendantRequiredUnanswered)) != Flags.None; }
        }


        public bool IsThisUnansweredRequired
        {
            get { return (_flags & Flags.RequiredUnanswered) != Flags.None; }
        }


        public bool IsHasErrorText
        {
            get { return (_flags & (Flags.HasErrorText | Flags.DescendantHasErrorText)) != Flags.None; }
        }


        public bool IsThisHasErrorText
        {
            get { return (_flags & Flags.HasErrorText) != Flags.None; }
        }
        

        public int UnansweredCount 
        {
            get { return _unanswered; }
        }


        public int AnsweredCount
        {
            get { return _explicitlyAnswered + _implicitlyAnswered; }
        }


        public int TotalCount
        {
            get { return this.AnsweredCount + this.UnansweredCount; }
        }
        #endregion


        #region Shared members

        /// <summary>
        /// Counts add up, but the child's required and error flags only reach the parent as
        /// descendant flags.
        /// </summary>
        public static void Aggregate(ref AnsweredStatusTabulator parent, AnsweredStatusTabulator child)
        {
            // Optional-answer flags copy straight up, so one optional answer deep in a subtree
            // marks every ancestor it is aggregated into as partially answered.
            parent._explicitlyAnswered += child._explicitlyAnswered;
            parent._implicitlyAnswered += child._implicitlyAnswered;
            parent._flags |= (child._flags & (Flags.OptionalAnswered|Flags.OptionalAnsweredImplicitly));

            // IsHasErrorText includes the child's own DescendantHasErrorText bit, so error text
            // propagates through any number of levels.
            if (child.IsHasErrorText)
            {
                parent._flags |= Flags.DescendantHasErrorText;
            }

            // The required flag passes up only together with a nonzero unanswered count.
            if (child._unanswered > 0)
            {
                parent._unanswered += child._unanswered;
                if (child.IsUnansweredRequired)
                {
                    parent._flags |= Flags.DescendantRequiredUnanswered;
                }
            }
        }
        #endregion
    }
}
