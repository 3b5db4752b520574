using System.Collections.Generic;
using System.Linq;

namespace RenbeRel
{
    public static class Constant
    {
        /// <summary>
        /// True when the two lists do not hold the same entries, in any order. A null list counts
        /// as empty, so a list that was never set equals an empty one.
        /// </summary>
        public static bool ListChanged(List<string> previous, List<string> current)
        {
            return !(previous ?? new List<string>()).ToHashSet().SetEquals(current ?? new List<string>());
        }
    }
}
