// Replacement of the maker's QuabeNix framework: the extension methods the service calls on objects, strings, collections, dates and tokens.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using QuabeNix.Data;

namespace QuabeNix
{
    public static class Assertion
    {
        public static T NotNull<T>(this T value) where T : class
        {
            if (value == null)
            {
                throw new InvalidOperationException("Value of type " + typeof(T).Name + " is null");
            }
            return value;
        }
    }

    public static class ContractPreconditions
    {
        public static void ThrowOnArgumentIsNull<T>(this T value, string parameterName) where T : class
        {
            if (value == null)
            {
                throw new ArgumentNullException(parameterName);
            }
        }

        public static void ThrowOnArgumentIsEmpty(this string value, string parameterName)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException("Value is empty", parameterName);
            }
        }
    }

    /// <summary>
    /// Wraps a value for reflective access: a data row by position, a private method by name, a
    /// stored date.
    /// </summary>
    public sealed class ReflectedObject
    {
        private readonly object _value;

        internal ReflectedObject(object value)
        {
            _value = value;
        }

        public object this[int index] => ((DataRow)_value)[index];

        public object InvokeMethod(string name, params object[] args)
        {
            var method = _value.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null)
            {
                throw new MissingMethodException(_value.GetType().FullName, name);
            }
            return method.Invoke(_value, args);
        }

        public DateTime? AsDateTime() => ObjectExtensions.ToDateTime(_value);
    }

    public static class ObjectExtensions
    {
        internal const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        public static ReflectedObject Reflect(this object value) => new ReflectedObject(value);

        public static string AsString(this object value) => value == null || value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);

        public static long AsLong(this object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return 0;
                case RowId id:
                    return id.Value;
                case string text:
                    return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : 0;
                default:
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
        }

        public static int AsInt(this int? value) => value ?? 0;

        public static bool IsOneOf<T>(this T value, params T[] values) => values.Contains(value);

        public static bool IsNotOneOf<T>(this T value, params T[] values) => !values.Contains(value);

        internal static DateTime? ToDateTime(object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return null;
                case DateTime date:
                    return date;
                default:
                    var text = value.AsString();
                    if (string.IsNullOrEmpty(text))
                    {
                        return null;
                    }
                    return DateTime.ParseExact(text, DateFormat, CultureInfo.InvariantCulture);
            }
        }
    }

    public static class RowIdExtensions
    {
        public static T AsRowId<T>(this object value) where T : RowId
        {
            var number = value.AsLong();
            return number == 0 ? null : (T)Activator.CreateInstance(typeof(T), number);
        }
    }

    public static class DateTimeExtensions
    {
        public static TimeSpan Elapsed(this DateTime value) => DateTime.Now - value;

        public static TimeSpan? Elapsed(this DateTime? value) => value.HasValue ? DateTime.Now - value.Value : (TimeSpan?)null;

        public static string ToSortableString(this DateTime value) => value.ToString("s", CultureInfo.InvariantCulture);
    }

    public static class StringExtensions
    {
        public static bool Contains(this string value, string search, StringComparison comparison) => value.IndexOf(search, comparison) >= 0;

        public static string Repeat(this string value, int count) => string.Concat(Enumerable.Repeat(value, count));

        public static bool IsEmpty(this string value) => string.IsNullOrEmpty(value);

        public static bool IsNotEmpty(this string value) => !string.IsNullOrEmpty(value);

        public static string FormatWith(this string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);

        public static string SubstringBefore(this string value, char separator)
        {
            var index = value.IndexOf(separator);
            return index < 0 ? value : value.Substring(0, index);
        }

        public static IEnumerable<string> SplitLines(this string value) =>
            (value ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(item => item.Trim()).Where(item => item.Length > 0);

        public static string UrlDecode(this string value) => Uri.UnescapeDataString(value.Replace('+', ' '));

        public static bool SafeFileExists(this string path)
        {
            try
            {
                return File.Exists(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string JoinLines(this IEnumerable<string> lines) => string.Join(Environment.NewLine, lines);
    }

    public static class EnumerableExtensions
    {
        public static List<T> AsList<T>(this IEnumerable<T> items) => items as List<T> ?? items.ToList();

        public static T[] AsArray<T>(this IEnumerable<T> items) => items as T[] ?? items.ToArray();

        public static bool IsEmpty<T>(this IEnumerable<T> items) => !items.Any();

        public static bool IsNotEmpty<T>(this IEnumerable<T> items) => items != null && items.Any();

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items.ToList())
            {
                action(item);
            }
        }

        public static List<string> ToStringList<T>(this IEnumerable<T> items) => items.Select(item => item?.ToString()).ToList();

        public static string JoinWith<T>(this IEnumerable<T> items, string separator) => string.Join(separator, items);
    }

    public static class CollectionRemoveExtensions
    {
        public static List<T> RemoveWhere<T>(this ICollection<T> collection, Func<T, bool> predicate)
        {
            var removed = collection.Where(predicate).ToList();
            foreach (var item in removed)
            {
                collection.Remove(item);
            }
            return removed;
        }

        public static void RemoveItems<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items.ToList())
            {
                collection.Remove(item);
            }
        }

        public static void RemoveItems<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<TKey> keys)
        {
            foreach (var key in keys.ToList())
            {
                dictionary.Remove(key);
            }
        }
    }

    public static class CancellationExtensions
    {
        public static void TryThrowIfCancellationRequested(this CancellationToken token) => token.ThrowIfCancellationRequested();

        public static void SafeCancel(this CancellationTokenSource source)
        {
            try
            {
                source.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    public static class ExceptionExtensions
    {
        public static void Rethrow(this Exception exception)
        {
            if (exception != null)
            {
                ExceptionDispatchInfo.Capture(exception).Throw();
            }
        }

        public static void SetData(this Exception exception, string key, object value) => exception.Data[key] = value;
    }

    public static class AppDomainExtensions
    {
        public static void SafeUnload(this AppDomain domain)
        {
            try
            {
                if (domain != null)
                {
                    AppDomain.Unload(domain);
                }
            }
            catch (Exception)
            {
                // Already unloaded.
            }
        }
    }

    public static class PropertyChangedExtensions
    {
        public static bool HasProperty(this PropertyChangedEventArgs e, string propertyName) =>
            string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == propertyName;
    }

    public static class EnumDisplayExtensions
    {
        public static string GetDisplay(this Enum value) =>
            System.Text.RegularExpressions.Regex.Replace(value.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
    }
}
