/*
 * Contract every option kind implements: names, help, flag-or-value, text value.
 */
namespace bralatra.application
{
    public interface IArgument
    {
        char OptionName { get; }
        string LongOptionName { get; }
        bool HasArgument { get; }
        string HelpString { get; }

        string Value { get; set; }
    }
}
