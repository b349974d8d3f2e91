/*
 * Tests the command-line argument container, which binds parsed options to static and instance
 * members marked StaticArgument and leaves unknown words over. It also tests the configuration
 * tree of named, keyed containers holding ordered statements. Both are checked through values,
 * leftovers, printed text and the exception type each bad input raises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using bralatra.application;
using bralatra.application.configuration;
using Xunit;

namespace bralatra.tests
{
    public class ApplicationTests
    {
        /// <summary>
        /// Mixes fields and properties, static and instance members, public and private ones, with
        /// and without short or long options; Level has no attribute and is set only through
        /// --change-static.
        /// </summary>
        class Options
        {
            [StaticArgument(Option = 'p', LongOption = "port")] public static int Port;
            [StaticArgument(Option = 'v')] static bool Verbose { get; set; }
            [StaticArgument(Option = 'q')] public static bool Quiet;
            [StaticArgument] public static string Name { get; set; }
            public static int Level;
            [StaticArgument(Option = 'n', LongOption = "count")] public int Count;
            [StaticArgument(LongOption = "dry")] public bool Dry { get; set; }
            public static bool IsVerbose => Verbose;
        }

        [Fact]
        public void CommandLineJob()
        {
            Options options = new Options();
            ArgumentContainer ac = new ArgumentContainer(typeof(Options));
            ac.AddOptions(options);
            // "-vq" sets two flags at once, "--Name" reaches a member that declares no option, and
            // "-np" takes "5" for count and "9" for port, so 9 replaces the earlier 8080. "run"
            // and "--unknown" are left over.
            string[] args = { "-vq", "--port", "8080", "run", "--Name", "box", "-np", "5", "9", "--dry", "--unknown",
                "--change-static", typeof(Options).AssemblyQualifiedName, "Level", "3" };
            ac.Parse(ref args);
            // The ref overload replaces args with the words it did not consume, in their original
            // order.
            Assert.Equal(new[] { "run", "--unknown" }, args);
            Assert.Equal((true, true, 9, "box", 3, 5, true), (Options.IsVerbose, Options.Quiet, Options.Port, Options.Name, Options.Level, options.Count, options.Dry));
            // The container keeps the last text given for port.
            Assert.Equal("9", ac["port"].Value);
        }

        [Fact]
        public void ArgumentRules()
        {
            // x takes a value and starts at 3; y is a flag.
            ArgumentContainer ac = new ArgumentContainer(new[] { new Argument('x', "ex", 3) { HasArgument = true }, new Argument('y', null) });
            ac.Add(0, "zero", "z");
            // Adding with option 0 gives no short option, so '\0' is not found, while the long
            // name and the default value are.
            Assert.Equal((3, false, true, "z"), (((Argument)ac['x']).IntegerValue, ac.Contains('\0'), ac.Contains("zero"), ac["zero"].Value));
            // In "-yx 7" the flag y gets an empty value and x takes the following word.
            Assert.Empty(ac.Parse(new[] { "-yx", "7" }));
            Assert.Equal((7, ""), (((Argument)ac["ex"]).IntegerValue, ac['y'].Value));
            // An unknown short option, an option that needs a value but comes last, a
            // --change-static naming an unloadable type, and an empty word each throw a different
            // exception.
            Assert.Throws<KeyNotFoundException>(() => ac.Parse(new[] { "-k" }));
            Assert.Throws<InvalidOperationException>(() => ac.Parse(new[] { "--ex" }));
            Assert.Throws<InvalidOperationException>(() => ac.Parse(new[] { "--change-static", "T", "f" }));
            Assert.Throws<IndexOutOfRangeException>(() => ac.Parse(new[] { "" }));
            // Adding a short option that already exists is rejected.
            Assert.Throws<ArgumentException>(() => ac.Add('x'));
            // Text that is not an integer throws FormatException, both for a static member bound
            // through the type argument and for an instance member bound through an object.
            Assert.Throws<FormatException>(() => ArgumentContainer.ApplyArguments<Options>(new[] { "-p", "many" }));
            Assert.Throws<FormatException>(() => ArgumentContainer.ApplyArguments(new Options(), new[] { "--count", "x" }));
        }

        [Fact]
        public void ConfigurationTree()
        {
            ConfigurationContainer root = new ConfigurationContainer();
            ConfigurationContainer web = root.GetOrCreate("server", "web");
            // GetOrCreate returns the existing child for the same name and key.
            Assert.Same(web, root.GetOrCreate("server", "web"));
            web.AddStatement("listen", new object[] { "127.0.0.1", 80 });
            web.AddStatement("root", new object[] { "/srv" });
            web.AddStatement("listen", new object[] { "::1", 81 });
            root.GetOrCreate("server", "api");
            // Statements with one name come back in insertion order, even with other statements
            // between them.
            Assert.Equal(new[] { "127.0.0.1", "::1" }, web.GetStatements("listen").Select(s => s.Arguments[0]));
            Assert.Equal(new object[] { "web", "api" }, root.Children("server").Select(c => c.Key));
            Assert.Empty(root.Children("none"));
            // The unnamed root prints as "  {"; each child prints as "name key {" with one "name:
            // arguments" line per statement.
            Assert.Equal("  {\nserver web {\nlisten: 127.0.0.1 80\nroot: /srv\nlisten: ::1 81\n}\nserver api {\n}\n}\n", root.ToString());

            ConfigurationContainer other = new ConfigurationContainer();
            // Adding web to another parent moves it, so Parent changes and root keeps only api;
            // root.Remove(web) then leaves web's parent alone.
            other.Add(web);
            Assert.Equal((other, 1), (web.Parent, root.Children().Count()));
            root.Remove(web);
            Assert.Same(other, web.Parent);
            other.Remove(web);
            Assert.Null(web.Parent);
            // Creating a second child with an existing name and key under the same parent throws.
            Assert.Throws<ArgumentException>(() => new ConfigurationContainer(root, "server", "api"));
            // A child with no key is found again by its name alone.
            ConfigurationContainer unkeyed = root.GetOrCreate("server");
            Assert.Same(unkeyed, root.GetOrCreate("server"));
        }
    }
}
