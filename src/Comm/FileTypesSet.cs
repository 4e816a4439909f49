using System.Collections.Generic;

namespace Velletra.Comm.Content
{
    /// <summary>
    /// A file picker's filter: its description and its patterns, such as "*.png".
    /// </summary>
    public class FileTypesSet
    {
        public string description;
        public List<string> fileFilters;
    }
}
