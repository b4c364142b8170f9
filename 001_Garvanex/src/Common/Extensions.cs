using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvanex.Common
{
    public static class Extensions
    {
        /// <summary>
        /// Later sources win. Each key takes the value from the last dictionary that holds it, and
        /// keys are compared without regard to case. A new dictionary is returned and me is left
        /// unchanged.
        /// </summary>
        public static Dictionary<string, string> MergeLeft(this Dictionary<string, string> me, params IDictionary<string, string>[] others)
        {
            Dictionary<string, string> merged = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            List<IDictionary<string, string>> sources = new List<IDictionary<string, string>>();
            sources.Add(me);
            foreach (IDictionary<string, string> dict in sources.Concat(others))
            {
                foreach (KeyValuePair<string, string> pair in dict)
                {
                    merged[pair.Key] = pair.Value;
                }
            }
            return merged;
        }

        /// <summary>
        /// True when the text is a whole number written with digits only, e.g. "42".
        /// </summary>
        public static bool IsNumeric(this string value)
        {
            // char.IsDigit also accepts decimal digits from other scripts, and a long run of
            // digits can exceed the range of int.
            return !string.IsNullOrEmpty(value) && value.All(char.IsDigit);
        }

        /// <summary>
        /// Cuts the text to at most maxLength characters, at the last separator that fits, and
        /// ends it with the suffix; shorter text is returned as it is.
        /// </summary>
        public static string TruncateText(this string text, int maxLength, string separator, string suffix)
        {
            if (text == null || text.Length <= maxLength)
            {
                return text;
            }
            // Example: ("the quick brown fox", 10, " ", "...") keeps 10 - 3 = 7 characters, "the
            // qui". It cuts at the space at index 3 and returns "the...".
            string result = text.Substring(0, Math.Max(0, maxLength - suffix.Length));
            // A separator at index 0 is not used as a cut point, so the kept text is never cut
            // down to nothing here.
            if (result.LastIndexOf(separator) > 0)
            {
                result = result.Substring(0, result.LastIndexOf(separator));
            }
            return result + suffix;
        }
    }
}
