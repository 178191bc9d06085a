using Common.Enum;
using System.Reflection;

namespace Common.Helper
{
    /// <summary>
    /// Writes timestamped lines on the console.
    /// </summary>
    public static class Logger
    {
        #region [ Methods ]

        public static void Info(string message)
        {
            write("INFO", message);
        }

        public static void Error(string message)
        {
            write("ERROR", message);
        }

        public static void Error(Exception ex)
        {
            write("ERROR", ex.ToString());
        }

        private static void write(string level, string message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
        }

        #endregion [ Methods ]
    }

    /// <summary>
    /// Reads the attributes of enum values.
    /// </summary>
    public static class EnumHelper
    {
        #region [ Methods ]

        /// <summary>
        /// The attribute of type T on an enum value, or null.
        /// </summary>
        public static T GetAttribute<T>(System.Enum value) where T : Attribute
        {
            return value.GetType().GetField(value.ToString())?.GetCustomAttribute<T>();
        }

        public static FattElettPaymentTypeAttribute GetFattElettPaymentTypeAttribute(FattElettPaymentType value)
        {
            return GetAttribute<FattElettPaymentTypeAttribute>(value);
        }

        /// <summary>
        /// Whether the society's IBAN goes with the payment method.
        /// </summary>
        public static bool HasIban(FattElettPaymentType value)
        {
            return GetFattElettPaymentTypeAttribute(value)?.HasIban == true;
        }

        #endregion [ Methods ]
    }
}
