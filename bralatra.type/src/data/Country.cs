/*
 * Holds a small fixed set of countries, each with an upper-cased ISO code, a telephone country
 * prefix without '+' and a display name.
 */
namespace bralatra.type.data
{
    class Country
    {
        public static Country
            US = new Country("us", "1", "Vereinigte Staaten von Amerika"),
            DE = new Country("de", "49", "Deutschland"),
            AT = new Country("at", "43", "Österreich"),
            CH = new Country("ch", "41", "Schweiz")
            ;

        public string ISO { get; }
        public string PhonePrefix { get; }
        public string Name { get; }

        public Country(string iso, string phone, string name)
        {
            // "us" is stored as "US"; ToUpper uses the current culture.
            this.ISO = iso.ToUpper();
            this.PhonePrefix = phone;
            this.Name = name;
        }
    }
}
