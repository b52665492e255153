using Autodesk.Acc.Client.Entities.Objects;

namespace Autodesk.Acc.Client
{
    /// <summary>
    /// Formats values for custom attributes by definition type: date and array types are checked,
    /// any other type passes the invariant string through.
    /// </summary>
    public static class CustomAttributeExtensions
    {
        private const string DateType = "date";
        private const string ArrayType = "array";

        /// <summary>
        /// Converts a raw value to the string format expected by the ACC custom attributes API.
        /// </summary>
        /// <param name="value">The value to convert. Can be a string or a DateTime object.</param>
        /// <param name="definition">The custom attribute definition providing the type and constraints.</param>
        /// <returns>The formatted string value for the API, or null if the value is empty or whitespace.</returns>
        public static object? ConvertToAttributeValue(this object? value, CustomAttributeDefinition definition)
        {
            // Null, and anything whose invariant string is blank, becomes null instead of an empty
            // value.
            if (value == null)
            {
                return null;
            }

            string stringValue = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!;

            if (string.IsNullOrWhiteSpace(stringValue))
            {
                return null;
            }

            if (string.Equals(definition.Type, DateType, StringComparison.OrdinalIgnoreCase))
            {
                return ConvertDateValue(value, stringValue, definition.Name);
            }

            if (string.Equals(definition.Type, ArrayType, StringComparison.OrdinalIgnoreCase))
            {
                return ConvertArrayValue(stringValue, definition);
            }

            return stringValue;
        }

        /// <summary>
        /// Output always has millisecond precision and a Z suffix. A DateTime of Kind Local is
        /// shifted to UTC, and an Unspecified one is treated as local before shifting.
        /// </summary>
        private static string ConvertDateValue(object value, string stringValue, string attributeName)
        {
            if (value is DateTime dateTimeValue)
            {
                return dateTimeValue.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
            }

            // Strings are parsed with the invariant culture; an unparseable string throws naming
            // the attribute.
            if (DateTime.TryParse(stringValue, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime parsedDate))
            {
                return parsedDate.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
            }

            throw new InvalidOperationException($"Cannot convert value '{stringValue}' to date for attribute '{attributeName}'.");
        }

        /// <summary>
        /// Matching ignores case but returns the defined spelling, so "open" against a list holding
        /// "Open" sends "Open". A null or empty list rejects every value.
        /// </summary>
        private static string ConvertArrayValue(string stringValue, CustomAttributeDefinition definition)
        {
            string? matchedValue = definition.ArrayValues?.FirstOrDefault(v => string.Equals(v, stringValue, StringComparison.OrdinalIgnoreCase));

            if (matchedValue is null)
            {
                string allowedValues = definition.ArrayValues?.Count > 0
                    ? string.Join(", ", definition.ArrayValues)
                    : "(none)";
                throw new InvalidOperationException($"Value '{stringValue}' is not a valid option for attribute '{definition.Name}'. Allowed values: {allowedValues}.");
            }

            return matchedValue;
        }
    }
}
