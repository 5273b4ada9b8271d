/*
 * Holds a feed's version names and its current version. Current reads back as an empty string
 * until it is set to a non-null value.
 */
using System.Collections.Generic;

namespace Core
{
    public class VersionList
    {
        readonly List<string> versions = new List<string>();
        string current;

        public List<string> Versions
        {
            get { return versions; }
        }

        public string Current
        {
            get { return current ?? ""; }
            set { current = value; }
        }
    }
}
