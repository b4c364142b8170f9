using System.Collections.Specialized;

namespace Garvanex.Configuration
{
    /// <summary>
    /// Application settings by key, in the order they were read.
    /// </summary>
    public class SettingCollection : NameObjectCollectionBase
    {
        public void Add(string key, string value) { BaseAdd(key, value); }

        /// <summary>
        /// The value of the key, or null when the key is missing.
        /// </summary>
        public string this[string key]
        {
            get { return (string)BaseGet(key); }
            set { BaseSet(key, value); }
        }

        public string this[int index] { get { return (string)BaseGet(index); } }

        /// <summary>
        /// The key at the index.
        /// </summary>
        public string Field(int index) { return BaseGetKey(index); }
    }
}
