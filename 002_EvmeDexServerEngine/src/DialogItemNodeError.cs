/*
 * Pairs a dialog item node with the text value that failed for it, and turns that pair into a
 * localized validation message. Date items get the invalid-date text. Number items get the
 * invalid-number text when the value does not parse. A value that parses gets a message describing
 * the allowed Min/Max range. ErrorValue can be replaced after construction, which changes what
 * GetErrorMessage parses on its next call.
 */
using System;

namespace EvmeDex.Server.Engine {
    public class DialogItemNodeError {
        private DialogItemNode _itemNode;
        private string _value;

        public DialogItemNodeError(DialogItemNode itemNode, string errorValue) {
            _itemNode = itemNode;
            _value = errorValue;
        }

        public DialogItemNode ItemNode {
            get { return _itemNode; }
        }

        public string ErrorValue {
            get { return _value; }
            set { _value = value; }
        }

        /// <summary>
        /// Parsing uses double.TryParse with the current culture, so a value typed for another
        /// culture can be reported as invalid rather than out of range.
        /// </summary>
        public string GetErrorMessage() {
            IDialogItem dialogItem = _itemNode.DialogItem;
            if (dialogItem.Type == DialogItemType.DateVariable) {
                return Locale.GetStr("val_invdate");
            } else if (dialogItem.Type == DialogItemType.NumberVariable) {
                double d;
                if (!double.TryParse(_value, out d)) {
                    return Locale.GetStr("val_invnum");
                } else {
                    NumberVariable numVar = dialogItem as NumberVariable;
                    bool hasMax = numVar.Max != 0d;
                    // A nonzero Max also makes hasMin true, so any set Max picks the range text.
                    // For example, Min 0 and Max 10 give val_numrng with "0" and "10", while Min 5
                    // and Max 0 give val_numgt with "5".
                    bool hasMin = hasMax || (numVar.Min != 0d);
                    if (hasMax) {
                        if (hasMin) {
                            return Locale.GetStr("val_numrng", Locale.FormatNumberDef(numVar.Min, numVar.DecimalPlaces), Locale.FormatNumberDef(numVar.Max, numVar.DecimalPlaces));
                        } else {
                            return Locale.GetStr("val_numlt", Locale.FormatNumberDef(numVar.Max, numVar.DecimalPlaces));
                        }
                    } else if (hasMin) {
                        return Locale.GetStr("val_numgt", Locale.FormatNumberDef(numVar.Min, numVar.DecimalPlaces));
                    }
                }
            }
            // Reached for every other item type, and for a parsable number whose Min and Max are
            // both 0.
            return string.Empty;
        }
    }
}
