/*
 * Builds localized validation messages for number and date variables, using the same Min/Max rule
 * as the dialog item error messages.
 */
namespace EvmeDex.Server.Engine {
    public static class VariableExtensions {
        public static string GetRangeErrorMessage(this NumberVariable variable) {
            string error;
            bool hasMax = variable.Max != 0d;
            // A nonzero Max also makes hasMin true. For example, Max 10 with Min 0 gives the range
            // text "0" to "10", and Min 5 with Max 0 gives val_numgt with "5".
            bool hasMin = hasMax || (variable.Min != 0d);
            if (hasMax && hasMin) {
                error = Locale.GetStr("val_numrng", Locale.FormatNumberDef(variable.Min, variable.DecimalPlaces),
                    Locale.FormatNumberDef(variable.Max, variable.DecimalPlaces));
            } else if (hasMax) {
                error = Locale.GetStr("val_numlt", Locale.FormatNumberDef(variable.Max, variable.DecimalPlaces));
            } else if (hasMin) {
                error = Locale.GetStr("val_numgt", Locale.FormatNumberDef(variable.Min, variable.DecimalPlaces));
            } else {
                // Null, not an empty string, tells the caller that neither bound is set, so no
                // range message exists.
                error = null;
            }
            return error;
        }

        public static string GetInvalidErrorMessage(this NumberVariable variable) {
            return Locale.GetStr("val_invnum");
        }

        public static string GetInvalidErrorMessage(this DateVariable variable) {
            return Locale.GetStr("val_invdate");
        }
    }
}
