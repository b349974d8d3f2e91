/*
 * Models a major.minor.patch version with an optional prerelease suffix. It parses from a string,
 * prints back to one, increments a chosen level and orders two versions. An empty or null
 * PreRelease means a plain release, and that rule drives IsRelease, ToString and both comparison
 * operators alike.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace bralatra.build.semver
{
    public class SemVersion
    {

        /// <summary>
        /// The prerelease group takes everything after the hyphen that follows the patch digits, so
        /// "2.10.3-beta.1" parses to 2, 10 and 3 with prerelease "beta.1".
        /// </summary>
        public static Regex rexVersion = new Regex(@"^(?<major>\d+).(?<minor>\d+).(?<patch>\d+)(-(?<prerelease>.+))?$");
        
        public int Major { get; set; }

        public int Minor { get; set; }

        public int Patch { get; set; }

        public string PreRelease { get; set; } = string.Empty;

        public bool IsPreRelease => PreRelease?.Equals(string.Empty) == false;
        /// <summary>
        /// A null PreRelease counts as a release, not a prerelease.
        /// </summary>
        public bool IsRelease => PreRelease?.Equals(string.Empty) != false;


        public SemVersion(int major, int minor, int patch) : this(major, minor, patch, "")
        {
        }

        public SemVersion(int major, int minor, int patch, string prerelease)
        {
            this.Major = major;
            this.Minor = minor;
            this.Patch = patch;
            this.PreRelease = prerelease;
        }

        private SemVersion()
        {

        }
        
        public SemVersion(SemVersion source) : this(source.Major, source.Minor,source.Patch,source.PreRelease)
        {
            
        }

        
        /// <summary>
        /// Raising a level zeroes the lower ones, so 1.4.2 becomes 2.0.0 for MAJOR, 1.5.0 for MINOR
        /// and 1.4.3 for PATCH. PreRelease is kept in every case, and TAG returns with no change.
        /// </summary>
        public void Increment(SemVerLevels level)
        {
            switch (level)
            {
                case SemVerLevels.MAJOR:
                    Major++;
                    Minor = 0;
                    Patch = 0;
                    break;
                case SemVerLevels.MINOR:
                    Minor++;
                    Patch = 0;
                    break;
                case SemVerLevels.PATCH:
                    Patch++;
                    break;
                default:
                    return;
            }
        }

        
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}.{1}.{2}", Major, Minor, Patch);
            // The hyphen is written only for a non-empty prerelease, which matches what Parse
            // accepts.
            if (PreRelease?.Equals(string.Empty) == false)
            {
                sb.AppendFormat("-{0}", PreRelease);
            }

            return sb.ToString();
        }

        public static SemVersion Parse(string versionString)
        {
            Match m = rexVersion.Match(versionString);
            if (!m.Success)
            {
                throw new FormatException(String.Format("{0} is no valid SemVer", versionString));
            }

            SemVersion version = new SemVersion();
            // Digit groups beyond the int range make Int32.Parse throw OverflowException.
            version.Major = Int32.Parse(m.Groups["major"].Value);
            version.Minor = Int32.Parse(m.Groups["minor"].Value);
            version.Patch = Int32.Parse(m.Groups["patch"].Value);

            if (m.Groups["prerelease"].Success)
            {
                version.PreRelease = m.Groups["prerelease"].Value;
            }

            return version;
        }
        
        
        /// <summary>
        /// The parameters are named b then a, so this returns true when the left operand is the
        /// greater one; for equal versions both operators return false.
        /// </summary>
        public static bool operator >(SemVersion b, SemVersion a)
        {
            if (a.Major < b.Major) return true;
            if (a.Major > b.Major) return false;

            if (a.Minor < b.Minor) return true;
            if (a.Minor > b.Minor) return false;

            if (a.Patch < b.Patch) return true;
            if (a.Patch > b.Patch) return false;

            // When the numbers are equal, a prerelease ranks below a release, so 1.0.0-rc1 <
            // 1.0.0.
            if (a.IsPreRelease && b.IsRelease) return true;
            if (a.IsRelease && b.IsPreRelease) return false;

            if (a.IsRelease && b.IsRelease) return false;
            
            // Two prereleases fall back to string.CompareTo, a culture-sensitive comparison, so
            // "alpha" sorts before "beta".
            return (a.PreRelease.CompareTo(b.PreRelease) < 0);
        }

        public static bool operator <(SemVersion a, SemVersion b)
        {
            if (a.Major < b.Major) return true;
            if (a.Major > b.Major) return false;

            if (a.Minor < b.Minor) return true;
            if (a.Minor > b.Minor) return false;

            if (a.Patch < b.Patch) return true;
            if (a.Patch > b.Patch) return false;

            if (a.IsPreRelease && b.IsRelease) return true;
            if (a.IsRelease && b.IsPreRelease) return false;

            if (a.IsRelease && b.IsRelease) return false;

            return (a.PreRelease.CompareTo(b.PreRelease) < 0);
        }

        /// <summary>
        /// A null string casts to null rather than throwing, so callers can test the result with ?.
        /// </summary>
        public static explicit operator SemVersion(string versionString)
        {
            if (versionString == null) return null;
            return Parse(versionString);
        }
        
    }
}
