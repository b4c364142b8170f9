using System.ComponentModel;

namespace Garvanex.Crm.Configuration
{
    /// <summary>
    /// An additional condition of a lookup: the field must equal the value.
    /// </summary>
    public class Filter
    {
        /// <summary>
        /// Gets or sets the field.
        /// </summary>
        /// <value>The field.</value>
        [NotifyParentProperty(true)]
        public string Field { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        [NotifyParentProperty(true)]
        public string Value { get; set; }
    }
}
