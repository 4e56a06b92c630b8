// Stand-in for Squirrel's ReleaseEntry (updater): one line of a RELEASES list, "<SHA1> <name>-<version>-full.nupkg <size>".
using System;
using System.Text.RegularExpressions;

namespace Squirrel
{
    public class ReleaseEntry
    {
        private static readonly Regex FileName = new Regex(@"-(\d+(?:\.\d+){1,3})-(?:full|delta)\.nupkg$", RegexOptions.IgnoreCase);

        public Version Version { get; private set; }

        /// <summary>
        /// Null for a line that names no versioned package.
        /// </summary>
        internal static ReleaseEntry Parse(string line)
        {
            var fields = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 2)
            {
                return null;
            }
            var match = FileName.Match(fields[1]);
            return match.Success ? new ReleaseEntry { Version = Version.Parse(match.Groups[1].Value) } : null;
        }
    }
}
