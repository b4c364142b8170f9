using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace Garvanex.Crm.Configuration
{
    /// <summary>
    /// Configuration for resolving a reference, either by matching Field on Entity or by running
    /// FetchXml. In both cases IdField supplies the target id.
    /// </summary>
    [TypeConverter(typeof(LookupConverter))]
    public class Lookup
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="Lookup"/> class.
        /// </summary>
        public Lookup()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Lookup"/> class.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="field">The field to look up by.</param>
        /// <param name="idField">The id field.</param>
        public Lookup(string entity, string field, string idField)
        {
            // This constructor sets up a field-based lookup: IsFetch is false and FetchXml is
            // empty.
            Entity = entity;
            Field = field;
            IdField = idField;
            IsFetch = false;
            FetchXml = string.Empty;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Lookup"/> class.
        /// </summary>
        /// <param name="isFetch">Whether the lookup is fetch based.</param>
        /// <param name="idField">The id field.</param>
        /// <param name="fetchXml">The fetch XML.</param>
        public Lookup(bool isFetch, string idField, string fetchXml)
        {
            // In this constructor Entity and Field are left empty. Passing false for isFetch
            // produces a lookup with neither a field nor a fetch query.
            Entity = string.Empty;
            Field = string.Empty;
            IdField = idField;
            IsFetch = isFetch;
            FetchXml = fetchXml;
        }

        /// <summary>
        /// Gets or sets the entity.
        /// </summary>
        /// <value>The entity.</value>
        [NotifyParentProperty(true)]
        public string Entity { get; set; }

        /// <summary>
        /// Gets or sets the field.
        /// </summary>
        /// <value>The field.</value>
        [DisplayName("Lookup By")]
        [NotifyParentProperty(true)]
        public string Field { get; set; }

        /// <summary>
        /// Gets or sets the id field.
        /// </summary>
        /// <value>The id field.</value>
        [NotifyParentProperty(true)]
        [DisplayName("Maps To")]
        public string IdField { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is fetch.
        /// </summary>
        /// <value><c>true</c> if this instance is fetch; otherwise, <c>false</c>.</value>
        [NotifyParentProperty(true)]
        [DisplayName("Is Fetch Based")]
        public bool IsFetch { get; set; }

        /// <summary>
        /// Gets or sets the fetch XML.
        /// </summary>
        /// <value>The fetch XML.</value>
        [NotifyParentProperty(true)]
        [DisplayName("FetchXml for lookup")]
        public string FetchXml { get; set; }

        /// <summary>
        /// Gets the filters.
        /// </summary>
        /// <value>The filters.</value>
        [DisplayName("Additional filters for the entity")]
        [NotifyParentProperty(true)]
        public List<Filter> Filters
        {
            // The list has no setter. Callers change the filters in place, and the list is never
            // null.
            get { return _filters; }
        }

        List<Filter> _filters = new List<Filter>();
    }
}
