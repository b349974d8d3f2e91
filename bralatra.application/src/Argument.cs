/*
 * Holds one option definition whose Value is plain text set directly. The numeric accessors parse
 * that text on every read. Typed defaults are turned into text when the object is constructed.
 */
namespace bralatra.application
{
    public class Argument : IArgument
    {
        public char OptionName { get; }
        public string LongOptionName { get; }
        public string HelpString { get; }
        
        /// <summary>
        /// Stays false unless set, so a parsed occurrence stores an empty Value instead of
        /// consuming the next token.
        /// </summary>
        public bool HasArgument { get; set; }
        
        public string Value { get; set; }

        public int IntegerValue
        {
            // Parses on each read, so a null or non-numeric Value throws here rather than when the
            // option is parsed.
            get { return int.Parse(Value); }
        }
        public double DoubleValue
        {
            get { return double.Parse(Value); }
        }
        
        public Argument(char optionName, string longOptionName)
        {
            this.OptionName = optionName;
            this.LongOptionName = longOptionName;
        }
        
        public Argument(char optionName, string longOptionName, int defaultValue) : this(optionName, longOptionName, defaultValue.ToString())
        {
        }
        
        public Argument(char optionName, string longOptionName, double defaultValue) : this(optionName, longOptionName, defaultValue.ToString())
        {
        }

        public Argument(char optionName, string longOptionName, string defaultValue)
        {
            this.OptionName = optionName;
            this.LongOptionName = longOptionName;
            this.Value = defaultValue;
        }
    }
}
