/*
 * Fills {key} placeholders in a string from one or two dictionaries and lists the keys a string
 * holds. ParseTokens passes each found value through Encode, which can prepare it for a URL, HTML,
 * XML or SQL text before it is put in place. EnumerateTokens only reads the input and substitutes
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Text.RegularExpressions;
using System.Web;

namespace Garvanex.Common
{
    public static class Tokenizer
    {

        public static string ParseTokens(Action<string> traceHandler, string input, Dictionary<string, string> data, Dictionary<string, string> dataOverlay = null, Encoding encoding = Encoding.None)
        {
            // The pattern is an opening brace, one or more characters that are not a closing
            // brace, then a closing brace, and group 1 is the key. So "{a}-{b}" yields the keys
            // "a" and "b".
            Regex r = new Regex(@"\{([^}]+)}");

            // Matches are taken from the input before any replacement, so braces inside a
            // substituted value are never expanded.
            MatchCollection mc = r.Matches(input);
            foreach (Match m in mc)
            {
                string key = m.Groups[1].Value;

                // The overlay is checked first, so a key present in both dictionaries takes the
                // overlay's value.
                if (dataOverlay != null && dataOverlay.ContainsKey(key))
                {
                    // Replace swaps every occurrence of the token at once. A repeated "{x}" is
                    // therefore filled at its first match, and later matches find nothing left to
                    // change.
                    input = input.Replace(m.Value, Encode(dataOverlay[key], encoding));
                }
                else if (data != null && data.ContainsKey(key))
                {
                    input = input.Replace(m.Value, Encode(data[key], encoding));
                }
                else
                {
                    // An unknown key is removed rather than left in place, and traceHandler is
                    // invoked, so it must not be null when a key can be missing.
                    input = input.Replace(m.Value, "");
                    traceHandler(String.Format("Key '{0}' not found in data for input '{1}'.", key, input));
                }
                
            }

            return input;
        }


        public enum Encoding
        {
            None
            , Url
            , Xml
            , Html
            , Sql
        }
        public static string Encode(string input, Encoding encoding)
        {
            string result = "";

            switch (encoding)
            {
                case Encoding.Url:
                    result = HttpUtility.UrlEncode(input);
                    break;
                case Encoding.Html:
                    result = HttpUtility.HtmlEncode(input);
                    break;
                case Encoding.Xml:
                    result = SecurityElement.Escape(input);
                    break;
                case Encoding.Sql:
                    // Only single quotes are doubled, e.g. O'Brien becomes O''Brien.
                    result = input.Replace("'", "''");
                    break;

                // None falls through to default and returns the input unchanged.
                case Encoding.None:

                default:
                    result = input;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Keys come back in order of appearance, duplicates included, and no data is consulted.
        /// </summary>
        public static List<string> EnumerateTokens(string input)
        {
            var tokens = new List<string>();

            Regex r = new Regex(@"\{([^}]+)}");
            MatchCollection mc = r.Matches(input);
            foreach (Match m in mc)
            {
                var key = m.Groups[1].Value;
                tokens.Add(key);
            }

            return tokens;
        }

    
    }
}
