/*
 * The byte orders that the byte-array readers accept.
 */
namespace bralatra.type
{
    public enum Endianess
    {
        BIG,
        LITTLE
    }
}
