// Stand-in for DevExpress.Data.Filtering (DevExpress), which NuGet does not serve here: the criteria
// that the program builds for the look-up editor's filter, evaluated against each item.
using System.Text.RegularExpressions;

namespace DevExpress.Data.Filtering
{
    public abstract class CriteriaOperator
    {
        /// <summary>
        /// Parses the one form the program writes, "Contains(Property,?)", with the value for "?".
        /// </summary>
        public static CriteriaOperator Parse(string criteria, params object[] parameters)
        {
            var match = Regex.Match(criteria, @"^\s*Contains\(\s*(\w+)\s*,\s*\?\s*\)\s*$");
            if (!match.Success)
            {
                throw new FormatException("Unsupported criteria: " + criteria);
            }
            return new ContainsOperator(match.Groups[1].Value, Convert.ToString(parameters[0]));
        }

        internal abstract bool Fit(object item);
    }

    public enum GroupOperatorType
    {
        And,
        Or
    }

    public class GroupOperator : CriteriaOperator
    {
        private readonly GroupOperatorType type;
        private readonly CriteriaOperator[] operands;

        /// <summary>
        /// Null operands are left out, so an absent default filter does not count.
        /// </summary>
        public GroupOperator(GroupOperatorType type, params CriteriaOperator[] operands)
        {
            this.type = type;
            this.operands = operands.Where(o => o != null).ToArray();
        }

        internal override bool Fit(object item)
        {
            return type == GroupOperatorType.Or ? operands.Any(o => o.Fit(item)) : operands.All(o => o.Fit(item));
        }
    }

    /// <summary>
    /// True when the item's property, as text, holds the value, ignoring case.
    /// </summary>
    internal class ContainsOperator : CriteriaOperator
    {
        private readonly string property;
        private readonly string value;

        public ContainsOperator(string property, string value)
        {
            this.property = property;
            this.value = value ?? "";
        }

        internal override bool Fit(object item)
        {
            var text = Convert.ToString(item?.GetType().GetProperty(property)?.GetValue(item));
            return text != null && text.Contains(value, StringComparison.OrdinalIgnoreCase);
        }
    }
}
