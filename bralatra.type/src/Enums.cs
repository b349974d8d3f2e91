/*
 * The three states a promise can hold: pending, resolved, rejected.
 */
namespace bralatra.type
{
    public enum PromiseState
    {
        PENDING,
        RESOLVED,
        REJECTED
    }

}
