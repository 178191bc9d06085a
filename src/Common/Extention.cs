namespace Common.Helper.Extention
{
    /// <summary>
    /// Extension methods of strings and numbers.
    /// </summary>
    public static class Extentions
    {
        #region [ Methods ]

        /// <summary>
        /// True when the string is null, empty or white space.
        /// </summary>
        public static bool IsNullOrEmpties(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// The enum value of T, or null when the number is null or no defined value of T.
        /// </summary>
        public static T? ToEnumOrNull<T>(this int? value) where T : struct, System.Enum
        {
            return value.HasValue && System.Enum.IsDefined(typeof(T), value.Value) ? (T)(object)value.Value : null;
        }

        #endregion [ Methods ]
    }
}
