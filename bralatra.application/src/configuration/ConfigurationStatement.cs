/*
 * Immutable name and argument array for one statement; ToString renders the name, a colon, then
 * the arguments separated by single spaces.
 */
namespace bralatra.application.configuration
{
    public class ConfigurationStatement
    {
        public string Name { get; }
        public object[] Arguments { get; }

        public ConfigurationStatement(string name, object[] arguments)
        {
            Name = name;
            Arguments = arguments;
        }

        public override string ToString()
        {
            return $"{Name}: {string.Join(' ', Arguments)}";
        }
    }
}
