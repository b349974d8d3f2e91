/*
 * Names the version parts that SemVersion.Increment can bump; TAG changes nothing.
 */
namespace bralatra.build.semver
{
    public enum SemVerLevels
    {
        MAJOR,
        MINOR,
        PATCH,
        TAG
    }
}
