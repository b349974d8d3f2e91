/*
 * A predicate delegate that takes one character and returns true or false.
 */
namespace bralatra.templates
{
    internal delegate bool ConditionDelegate(char ch);
}
