namespace bralatra.type
{
    /// <summary>
    /// Byte order of a word sequence.
    /// </summary>
    public enum Endianess
    {
        BIG,
        LITTLE
    }

    /// <summary>
    /// A promise begins PENDING and moves to RESOLVED or REJECTED.
    /// </summary>
    public enum PromiseState
    {
        PENDING,
        RESOLVED,
        REJECTED
    }

}
