using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TsmWebService
{
    /// <summary>
    /// Casts, argument conversions and a small cache shared by the dispatch code.
    /// </summary>
    public static class Util
    {
        public static bool TryCast<T>(object value, out T result) where T : class
        {
            result = value as T;
            return result != null;
        }

        /// <summary>
        /// Unboxes a value type, or converts a convertible value to it, e.g. 3.0 to 3.
        /// </summary>
        public static bool TryCastValue<T>(object value, out T result) where T : struct
        {
            if (value is T t)
            {
                result = t;
                return true;
            }
            result = default(T);
            if (!(value is IConvertible))
                return false;
            try
            {
                result = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool IsNumericType(object value)
        {
            switch (Convert.GetTypeCode(value))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Rewrites a string for the ANSI servers: accents are dropped and any other character
        /// outside ASCII becomes '?'.
        /// </summary>
        public static string ToAscii(string value)
        {
            if (value == null)
                return null;
            var builder = new StringBuilder(value.Length);
            foreach (var c in value.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                    continue;
                builder.Append(c < 128 ? c : '?');
            }
            return builder.ToString();
        }

        /// <summary>
        /// Nested object arrays and lists become one positional list; strings and 2-D arrays
        /// stay whole.
        /// </summary>
        public static IEnumerable<object> Flatten(this IEnumerable<object> values)
        {
            foreach (var value in values)
            {
                if (value is IList<object> list)
                {
                    foreach (var item in list.Flatten())
                        yield return item;
                }
                else
                {
                    yield return value;
                }
            }
        }

        /// <summary>
        /// Makes each value once per key with the factory and keeps it until cleared.
        /// </summary>
        public class Cache<TValue, TKey>
        {
            private readonly ConcurrentDictionary<TKey, Lazy<TValue>> _values = new ConcurrentDictionary<TKey, Lazy<TValue>>();
            private readonly Func<object[], TValue> _factory;
            private readonly Func<object[], TKey> _key;

            public Cache(Func<object[], TValue> factory, Func<object[], TKey> key)
            {
                _factory = factory;
                _key = key;
            }

            public TValue Get(object[] args)
            {
                return _values.GetOrAdd(_key(args), k => new Lazy<TValue>(() => _factory(args))).Value;
            }

            public void Clear()
            {
                _values.Clear();
            }
        }
    }
}
