/*
 * Exercises the JSON layer end to end: text and files are parsed into JSONValue trees and written
 * back with sorted keys and escaped characters, values are built by hand, and .NET objects are
 * mapped to and from JSON through JSONMapper. The mapping tests show how each kind of member is
 * encoded. One test watches a JSONMappedObject reload itself while its file is rewritten. The
 * parser tests pin which exception type each kind of malformed input raises. The nested types are
 * fixtures, and their members and attributes decide what the mapper writes and reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using bralatra.json;
using bralatra.json.attributes;
using bralatra.json.mapping;
using bralatra.type;
using Xunit;

namespace bralatra.tests
{
    public class JsonTests
    {
        public enum Shade { Light, Dark }
        [Flags] public enum Bits { A = 1, B = 2 }

        /// <summary>
        /// Public fields, the auto property and the read-only computed property all appear in
        /// mapped output; the field marked private by JSONMapping does not.
        /// </summary>
        public class Item
        {
            public int Id;
            public string Name { get; set; }
            public double[] Values;
            public Shade Shade;
            public Item Child;
            /// <summary>
            /// Left out of ToJson output, so after Deserialize it keeps its initializer "s" rather
            /// than the "t" set before mapping.
            /// </summary>
            [JSONMapping(Private = true)] public string Secret = "s";
            /// <summary>
            /// Written on output (Id 3 gives 6), but it has no setter, so Apply skips an incoming
            /// value for it.
            /// </summary>
            public int Twice => Id * 2;
        }

        public class Kinds
        {
            public TimeSpan Timeout;
            public Dictionary<string, int> Counts;
            public DateTime At;
            public Guid Key;
            public byte[] Data;
            public IPv6 Net;
            public Bits Flags;
            public char Letter;
            public bool On;
            public List<int> Order;
            public decimal Price;
        }

        /// <summary>
        /// Fills its public fields from the file given to the base constructor and keeps following
        /// later writes to that file.
        /// </summary>
        public class Watched : JSONMappedObject
        {
            public int Value;
            public Watched(string file) : base(file) { }
        }

        [Fact]
        public void JsonJob()
        {
            JSONValue doc = JSONParser.Parse(" {\"b\": [1, 2.5, -3e2, \"x\\ty\\u00e9\", true, false, null], \"a\": {}} ");
            // Output sorts keys ("a" before "b"), drops whitespace, writes -3e2 as -300, and
            // re-escapes the tab and the é.
            Assert.Equal("{\"a\":{},\"b\":[1,2.5,-300,\"x\\ty\\u00e9\",true,false,null]}", doc.ToString());
            Assert.Equal(2.5, doc["b"][1].ToNative());
            Assert.Equal("x\tyé", ((JSONString)doc["b"][3]).Value);
            string file = Path.Combine(Path.GetTempPath(), "bralatra-json-" + Guid.NewGuid() + ".json");
            File.WriteAllText(file, "[{\"k\": \"v\"}]");
            try { Assert.Equal("v", JSONParser.ParseFile(file)[0]["k"].ToNative()); } finally { File.Delete(file); }

            // Add returns the object, so calls chain; a plain string argument is stored as a JSON
            // string.
            JSONObject built = new JSONObject().Add("n", new JSONNumber(1.25)).Add("s", "a\"b/")
                .Add("l", new JSONArray().Add(JSONTrue.Instance).Add(JSONNull.Instance));
            // Both the quote and the forward slash come out escaped.
            Assert.Equal("{\"l\":[true,null],\"n\":1.25,\"s\":\"a\\\"b\\/\"}", built.ToString());

            Item item = new Item { Id = 3, Name = "x", Values = new[] { 1.5, 2 }, Shade = Shade.Dark, Child = new Item { Id = 4 }, Secret = "t" };
            string json = JSONMapper.DefaultMapper.ToJson(item).ToString();
            // The child shows null for unset references, the first enum name "Light" for a default
            // Shade, and Twice computed as 4 * 2 = 8.
            Assert.Equal("{\"Child\":{\"Child\":null,\"Id\":4,\"Name\":null,\"Shade\":\"Light\",\"Twice\":8,\"Values\":null},"
                + "\"Id\":3,\"Name\":\"x\",\"Shade\":\"Dark\",\"Twice\":6,\"Values\":[1.5,2]}", json);
            Assert.True(JSONMapper.DefaultMapper.Deserialize(json, out Item back));
            Assert.Equal((3, "x", Shade.Dark, 4, "s"), (back.Id, back.Name, back.Shade, back.Child.Id, back.Secret));
            Assert.Equal(new[] { 1.5, 2 }, back.Values);
        }

        [Fact]
        public void MappedObjectFollowsFile()
        {
            string file = Path.Combine(Path.GetTempPath(), "bralatra-json-" + Guid.NewGuid() + ".json");
            File.WriteAllText(file, "{\"Value\": 1}");
            try
            {
                Watched watched = new Watched(file);
                Assert.Equal(1, watched.Value);
                // A save seen half-way fails to parse on the watcher's thread; the whole file comes next.
                File.WriteAllText(file, "{\"Value\": ");
                // The pause lets the watcher pick up the truncated content before the complete
                // content replaces it.
                Thread.Sleep(200);
                File.WriteAllText(file, "{\"Value\": 2}");
                // Polls for up to 200 × 50 ms = 10 s for the reload to land.
                for (int i = 0; i < 200 && watched.Value != 2; i++)
                    Thread.Sleep(50);
                Assert.Equal(2, watched.Value);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void ParserErrors()
        {
            // A missing comma between array items is tolerated, so "[1 2]" still gives two items.
            Assert.Equal(2, ((JSONArray)JSONParser.Parse("[1 2]")).Count);
            // An unclosed array, a missing colon, a non-string key, truncated literals and an
            // unknown character each raise FormatException.
            foreach (string bad in new[] { "[1,2", "{\"a\" 1}", "{1:2}", "tru", "nul", "@" })
                Assert.Throws<FormatException>(() => JSONParser.Parse(bad));
            // An unterminated string runs off the end of the input and surfaces as
            // EndOfStreamException instead.
            Assert.Throws<EndOfStreamException>(() => JSONParser.Parse("\"abc"));
            // A number this large is rejected with OverflowException rather than parsed.
            Assert.Throws<OverflowException>(() => JSONParser.Parse("1e30"));
        }

        [Fact]
        public void StringsEscapeAndReadBack()
        {
            string raw = "a\u0001\u001f\u007f\b\\é😀";
            string text = new JSONString(raw).ToString();
            Assert.Equal("\"a\\u0001\\u001f\u007f\\b\\\\\\u00e9\\ud83d\\ude00\"", text);
            Assert.Equal(raw, ((JSONString)JSONParser.Parse(text)).Value);
        }

        [Fact]
        public void MappedKinds()
        {
            Kinds k = new Kinds
            {
                Timeout = TimeSpan.FromSeconds(1.5), Counts = new Dictionary<string, int> { ["a"] = 1, ["b"] = 2 },
                At = new DateTime(2024, 1, 2, 3, 4, 5, 250, DateTimeKind.Utc), Key = Guid.NewGuid(), Data = new byte[] { 1, 2, 255 },
                Net = IPv6.Parse("10.1.0.0/16"), Flags = Bits.A | Bits.B, Letter = 'q', On = true,
                Order = new List<int> { 3, 1, 4 }, Price = 12.34m
            };
            JSONObject json = (JSONObject)JSONMapper.DefaultMapper.ToJson(k);
            // A dictionary maps to an object whose keys are sorted.
            Assert.Equal("{\"a\":1,\"b\":2}", json["Counts"].ToString());
            // The IPv4 network is written in IPv4-mapped form with prefix 16 + 96 = 112. The flags
            // value A|B is written as the number 3, unlike Shade, which uses names. The TimeSpan
            // is written as seconds, 1.5.
            Assert.Equal("[\"AQL\\/\",\"::ffff:10.1.0.0\\/112\",3,1.5]", new JSONArray().Add(json["Data"]).Add(json["Net"]).Add(json["Flags"]).Add(json["Timeout"]).ToString());
            Kinds back = JSONMapper.DefaultMapper.FromJson<Kinds>(JSONParser.Parse(json.ToString()));
            Assert.Equal((k.Timeout, k.At, k.Key, k.Net, k.Flags, k.Letter, k.On), (back.Timeout, back.At, back.Key, back.Net, back.Flags, back.Letter, back.On));
            Assert.Equal(k.Data, back.Data);
            Assert.Equal(k.Counts, back.Counts);
            Assert.Equal("[3,1,4]", json["Order"].ToString());
            Assert.Equal(k.Order, back.Order);
            // The decimal is written as exactly 12.34 and reads back equal.
            Assert.Equal(("12.34", k.Price), (json["Price"].ToString(), back.Price));
            Assert.Equal(new List<int> { 5, 6 }, JSONMapper.DefaultMapper.FromJson<List<int>>(JSONParser.Parse("[5,6]")));

            // A fresh mapper keeps the custom handler below from reaching DefaultMapper.
            JSONMapper mapper = new JSONMapper();
            // A JSON number is not converted to bool.
            Assert.Throws<NotSupportedException>(() => mapper.FromJson<bool>(new JSONNumber(1)));
            // 300 is outside the byte range.
            Assert.Throws<OverflowException>(() => mapper.FromJson<byte>(new JSONNumber(300)));
            // An enum is also accepted from its number: 1 maps to Dark.
            Assert.Equal(Shade.Dark, mapper.FromJson<Shade>(new JSONNumber(1)));
            // JSON null for a class type gives null.
            Assert.Null(mapper.FromJson<Item>(JSONNull.Instance));
            // The handler sets j and returns true only for ints; for anything else it returns
            // false, so "x" is mapped normally as a string.
            mapper.OnRequestCustomSerialization += (object o, out JSONValue j) => (j = o is int ? new JSONString("int") : null) != null;
            Assert.Equal("[\"int\",\"x\"]", mapper.ToJson(new object[] { 1, "x" }).ToString());

            Item target = new Item { Id = 1, Name = "keep" };
            // Only members present in the text change: Id becomes 9 and Name stays "keep", while
            // read-only Twice and the unknown "Other" are passed over without error.
            mapper.Apply("{\"Id\": 9, \"Twice\": 0, \"Other\": 1}", target);
            Assert.Equal((9, "keep"), (target.Id, target.Name));
            Assert.Equal(9, ((JSONObject)JSONParser.Parse("{\"Id\":9}")).ToObject<Item>().Id);
        }
    }
}
