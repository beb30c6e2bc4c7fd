/*
 * Shared helpers: the version constant, case-insensitive string tests, Russian yes/no and date
 * texts formatted in the invariant culture, and regex checks on user input. CheckParamEmpty turns
 * a blank value into an RctException with NoData.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace AgentCore
{
    public static class Commons
    {
        public const string Version = "2.0";
    }

    public static class Utils
    {
        public static bool IsGuid(string s)
        {
            return !string.IsNullOrEmpty(s) && Guid.TryParse(s, out _);
        }

        public static bool ContainsIgnoreCase(this string source, string value)
        {
            // A null on either side gives false instead of throwing.
            return source != null && value != null && source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool EqualsIgnoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static string Bool2Str(bool value)
        {
            return value ? "да" : "нет";
        }

        public static string Date2Str(DateTime date, string format)
        {
            return date.ToString(format, CultureInfo.InvariantCulture);
        }

        public static string Date2SmartStr(DateTime date, string prefix)
        {
            // Сегодняшняя дата показывается только временем
            return prefix + Date2Str(date, date.Date == DateTime.Today ? "HH:mm:ss" : "dd.MM.yyyy HH:mm:ss");
        }

        public static string GetDatePeriodString(DateTime? from, DateTime? to)
        {
            // With both dates the result is "с <from> по <to>". With only one date it is just the
            // "с" or "по" part. With neither date it is "весь период".
            return (from.HasValue ? "с " + Date2Str(from.Value, "dd.MM.yyyy HH:mm") : "") +
                   (from.HasValue && to.HasValue ? " " : "") +
                   (to.HasValue ? "по " + Date2Str(to.Value, "dd.MM.yyyy HH:mm") : "") +
                   (!from.HasValue && !to.HasValue ? "весь период" : "");
        }

        /// <summary>
        /// Пустая дата меньше любой заданной
        /// </summary>
        public static int CompareDates(DateTime? a, DateTime? b)
        {
            // Nullable.Compare puts null before any value and treats two nulls as equal (0).
            return Nullable.Compare(a, b);
        }

        /// <summary>
        /// true - в тексте есть не цифры (ввод отклоняется)
        /// </summary>
        public static bool IsDigitsRegex(string text)
        {
            // A null or empty text fails the "+" pattern, so it also returns true.
            return !Regex.IsMatch(text ?? "", "^[0-9]+$");
        }

        public static void CheckParamEmpty(string value, string errorMessage)
        {
            // A value that holds only whitespace also counts as empty.
            if (string.IsNullOrWhiteSpace(value))
                throw new RctException(ErrorCode.NoData, errorMessage);
        }

        /// <summary>
        /// Код конфигурации: латинские буквы, цифры и '_'
        /// </summary>
        public static bool IsNodeIdChars(string s)
        {
            // Null or empty gives false, because the pattern needs at least one character.
            return Regex.IsMatch(s ?? "", "^[A-Za-z0-9_]+$");
        }

        /// <summary>
        /// Список кодов через запятую: "1,2,3"
        /// </summary>
        public static bool IsCorrectIdsString(string s)
        {
            // Example: "1,2,3" passes; "1,,2", "1," and "" fail, and spaces are not allowed.
            return Regex.IsMatch(s ?? "", "^[0-9]+(,[0-9]+)*$");
        }
    }
}
