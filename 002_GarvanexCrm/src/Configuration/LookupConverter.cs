using System.ComponentModel;

namespace Garvanex.Crm.Configuration
{
    /// <summary>
    /// Shows a <see cref="Lookup"/> as an expandable object in a property grid.
    /// </summary>
    public class LookupConverter : ExpandableObjectConverter
    {
    }
}
