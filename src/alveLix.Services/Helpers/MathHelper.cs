using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;

namespace alveLix.Services.Helpers
{
    /// <summary>
    /// Evaluation of the formulas of the evaluation rules
    /// </summary>
    public static class MathHelper
    {
        /// <summary>
        /// Evaluates a formula where the name variableKey stands for the value and the names of the rule items for their values
        /// </summary>
        public static decimal CalculateExpression(string formula, Dictionary<string, string> items, string variableKey, decimal value)
        {
            // Every identifier is replaced: variableKey by value in invariant culture, a rule item
            // name by its value, and any other name is left as written. For example, "x*rate" with
            // x = 2 and rate "1.5" becomes "2*1.5".
            string expression = Regex.Replace(formula, @"[A-Za-z_]\w*", m =>
            {
                string item;
                if (m.Value == variableKey)
                    return value.ToString(CultureInfo.InvariantCulture);
                return items.TryGetValue(m.Value, out item) ? item : m.Value;
            });

            // DataTable.Compute evaluates the text, so item values must already use invariant
            // number format. Names inside inserted item values are not replaced again.
            return Convert.ToDecimal(new DataTable().Compute(expression, null), CultureInfo.InvariantCulture);
        }
    }
}
