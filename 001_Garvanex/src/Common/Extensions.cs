using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvanex.Common
{
    public static class Extensions
    {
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
    }
}
