/*
 * Tests for the Tokenizer string helpers and the MergeLeft dictionary extension: token filling
 * with encoding and tracing, single-value encoding, token enumeration, and case-insensitive
 * merging.
 */
using System.Collections.Generic;
using Garvanex.Common;
using Xunit;

namespace Garvanex.Tests
{
    public class CommonTests
    {
        [Fact]
        public void TokenizerFillsOverlayThenDataAndTracesUnknownKeys()
        {
            List<string> traced = new List<string>();
            Dictionary<string, string> data = new Dictionary<string, string> { { "name", "O'Brien" }, { "city", "Cork" } };
            Dictionary<string, string> overlay = new Dictionary<string, string> { { "city", "Dublin" } };

            // Overlay values win over data, so city becomes Dublin. Each value is SQL-encoded by
            // doubling its quote, the unknown key becomes empty, and the trace callback gets one
            // message quoting the finished output.
            string result = Tokenizer.ParseTokens(traced.Add, "{name} of {city}{missing}, {name}", data, overlay, Tokenizer.Encoding.Sql);

            Assert.Equal("O''Brien of Dublin, O''Brien", result);
            Assert.Equal(new[] { "Key 'missing' not found in data for input 'O''Brien of Dublin, O''Brien'." }, traced);
        }

        [Fact]
        public void TokenizerEncodesAndEnumerates()
        {
            Assert.Equal("a+b%26c", Tokenizer.Encode("a b&c", Tokenizer.Encoding.Url));
            Assert.Equal("&lt;b&gt;", Tokenizer.Encode("<b>", Tokenizer.Encoding.Html));
            Assert.Equal("&lt;a x=&quot;1&quot;/&gt;", Tokenizer.Encode("<a x=\"1\"/>", Tokenizer.Encoding.Xml));
            Assert.Equal("<b>", Tokenizer.Encode("<b>", Tokenizer.Encoding.None));
            // The empty {} is skipped and repeated tokens are kept, so tokens come back once per
            // occurrence, in order.
            Assert.Equal(new[] { "a", "b", "a" }, Tokenizer.EnumerateTokens("{a}-{b}-{a}-{}"));
        }

        [Fact]
        public void MergeLeftLetsLaterDictionariesWinIgnoringCase()
        {
            Dictionary<string, string> me = new Dictionary<string, string> { { "Key", "1" }, { "only", "me" } };

            // Keys match without regard to case, so KEY from a later dictionary replaces Key, and
            // three distinct keys remain.
            Dictionary<string, string> merged = me.MergeLeft(new Dictionary<string, string> { { "KEY", "2" } }, new Dictionary<string, string> { { "other", "3" } });

            Assert.Equal(3, merged.Count);
            Assert.Equal("2", merged["key"]);
            Assert.Equal("me", merged["only"]);
            Assert.Equal("3", merged["other"]);
        }
    }
}
