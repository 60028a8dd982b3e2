// Stands in for DunGen's TagContainer: the list of tags a tile carries, read through its Tags list.
using System.Collections.Generic;

namespace DunGen.Tags
{
    public class TagContainer
    {
        // Created up front so an untagged tile answers Contains with false rather than throwing.
        public List<Tag> Tags = new List<Tag>();
    }
}
