/*
 * Covers two template engines. The HTML engine loads documents through FileSystemTemplateSource
 * and renders them with a RenderContext, whose script values drive v-if, v-for, v-include,
 * ":"-bound attributes and {{ }} expressions. The older Template class uses <% %> tags (frame,
 * include, if/elseif/else, iterate, set) and resolves names through a TemplateProvider. Each test
 * instance gets its own temporary folder, created in the constructor and deleted in Dispose, and
 * Write places files there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using bralatra.templates;
using bralatra.templates.html;
using Xunit;

namespace bralatra.tests
{
    public class TemplatesTests : IDisposable
    {
        /// <summary>
        /// A new Guid per instance; xunit builds one instance per test, so tests never share files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "bralatra-templates-" + Guid.NewGuid().ToString("N"));

        public TemplatesTests() => Directory.CreateDirectory(dir);
        public void Dispose() => Directory.Delete(dir, true);

        string Write(string name, string text) { var path = Path.Combine(dir, name); File.WriteAllText(path, text); return path; }

        /// <summary>
        /// Each value is registered by name before rendering, so the same document can be rendered
        /// again with other values.
        /// </summary>
        static string Render(TemplateDocument document, ITemplateSource source, params (string, object)[] values)
        {
            var writer = new StringWriter();
            var context = new RenderContext(writer, source);
            foreach (var (name, value) in values) context.SetScriptObject(name, value);
            document.RenderTemplate(context);
            return writer.ToString();
        }

        [Fact]
        public void HtmlTemplateRendersFromFolder()
        {
            Write("page.html", "<!DOCTYPE html><html><head><title :id=\"id\">{{ title }}</title></head><body>" +
                "<p v-if=\"show\">shown<br/>{{ 1 + 2 }}</p><p v-if=\"!show\">hidden</p>" +
                "<ul><li v-for:x=\"items\" :class=\"x\">{{ x.toUpperCase() }}</li></ul><div v-include=\"'part.html'\"></div></body></html>");
            Write("part.html", "<footer>{{ title }} end</footer>");
            var source = new FileSystemTemplateSource(dir);
            // The DOCTYPE is kept and :id is bound to 7. The false v-if branch is removed and
            // <br/> is written as <br>. Each v-for item gives one li with its class and
            // upper-cased text, and the v-include div is replaced by part.html rendered with the
            // same title.
            Assert.Equal("<!DOCTYPE html><html><head><title id=\"7\">Hi</title></head><body><p>shown<br>3</p>" +
                "<ul><li class=\"a\">A</li><li class=\"b\">B</li></ul><footer>Hi end</footer></body></html>",
                Render(source.GetTemplateByPath("page.html"), source, ("title", "Hi"), ("id", 7), ("show", true), ("items", new[] { "a", "b" })));
        }

        [Fact]
        public void HtmlTemplateRules()
        {
            var source = new FileSystemTemplateSource(dir);
            var path = Write("t.html", "<div><template v-if=\"n\">n</template><img :alt=\"alt\" :title=\"none\" src=\"x\"><i v-if=\"s\">s</i><b v-if=\"0.5\">h</b></div>");
            var document = source.GetTemplateByPath("t.html");
            // 0 and "" count as false, while 0.5 counts as true. An attribute bound to null is
            // omitted, bound attributes follow static ones, "<" is escaped, and a DOCTYPE is added
            // even though the file has none.
            Assert.Equal("<!DOCTYPE html><div><img src=\"x\" alt=\"a&lt;b\"><b>h</b></div>",
                Render(document, source, ("n", 0), ("alt", "a<b"), ("none", null), ("s", "")));
            // With n set to 1, the template element contributes only its content, with no wrapper;
            // an empty alt still renders as alt="".
            Assert.Equal("<!DOCTYPE html><div>n<img src=\"x\" alt=\"\"><i>s</i><b>h</b></div>",
                Render(document, source, ("n", 1), ("alt", ""), ("none", null), ("s", "x")));
            // While the file is unchanged, lookups return the cached document.
            Assert.Same(document, source.GetTemplateByPath("t.html"));

            Write("t.html", "<p>{{ 2 * 3 }}</p>");
            // Pushing the write time a minute ahead marks the file as newer than the cached copy,
            // so the next lookup returns the reparsed template.
            File.SetLastWriteTime(path, DateTime.Now.AddMinutes(1));
            Assert.Equal("<!DOCTYPE html><p>6</p>", Render(source.GetTemplateByPath("t.html"), source));

            Write("bad.html", "<p>{{ open</p>");
            // An unclosed {{ fails when the file is loaded, not when it is rendered.
            Assert.Throws<FormatException>(() => source.GetTemplateByPath("bad.html"));
            // By default, a missing file gives null, and so does a path that climbs out of the
            // root with "../".
            Assert.Null(source.GetTemplateByPath("none.html"));
            Assert.Null(new FileSystemTemplateSource(Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName).GetTemplateByPath("../t.html"));
            // Passing true makes a missing template throw instead of giving null.
            Assert.Throws<FileNotFoundException>(() => new FileSystemTemplateSource(dir, true).GetTemplateByPath("none.html"));
            // A missing root folder fails at construction.
            Assert.Throws<FileNotFoundException>(() => new FileSystemTemplateSource(Path.Combine(dir, "missing")));

            // Two v-for attributes on one element nest, c over each r, giving one p per inner
            // item; the lowercase doctype is written in upper case.
            Write("rows.html", "<!doctype html><p v-for:r=\"rows\" v-for:c=\"r\">{{ c }}</p>");
            Assert.Equal("<!DOCTYPE html><p>a</p><p>b</p><p>c</p>",
                Render(source.GetTemplateByPath("rows.html"), source, ("rows", new[] { new[] { "a", "b" }, new[] { "c" } })));
            Write("cut.html", "<p>x</p><b");
            // A document cut off inside a tag is rejected.
            Assert.Throws<FormatException>(() => source.GetTemplateByPath("cut.html"));
        }

        class Provider : Dictionary<string, Template>, TemplateProvider
        {
            /// <summary>
            /// An unknown path throws KeyNotFoundException from the dictionary indexer.
            /// </summary>
            public Template FindTemplate(string templatePath) => this[templatePath];
        }

        /// <summary>
        /// Values become names in the expression context; unframed true renders without the
        /// declared frame.
        /// </summary>
        static string Generate(Template template, bool unframed, params (string, object)[] values)
        {
            var context = new Template.Context(template);
            foreach (var (name, value) in values) context.ExpressionContext.AddMappedValue(name, value);
            return template.Generate(context, unframed);
        }

        [Fact]
        public void OldTemplateEngineRenders()
        {
            var provider = new Provider();
            // __frame__ receives the output of the page that names this frame.
            provider["frame"] = new Template("<main><%= __frame__ %></main>", "frame", provider);
            provider["part"] = new Template("[<%= name %>]", "part", provider);
            var page = new Template("<%frame \"frame\" %>Hi <%=name%>! <%if flag %>yes<%else %>no<%end %> " +
                "<%iterate x list %><%= x.Length %>,<%end %><%set n name.Substring(1, 2) %><%= n %><%= list[1] %><%include \"part\" %>", "page", provider);
            // flag false gives "no"; x.Length over "a" and "bb" gives "1,2,"; "World".Substring(1,
            // 2) is "or"; list[1] is "bb"; the included part gives "[World]"; everything is
            // wrapped by the frame's <main>.
            Assert.Equal("<main>Hi World! no 1,2,orbb[World]</main>", Generate(page, false, ("name", "World"), ("flag", false), ("list", new[] { "a", "bb" })));
            // Unframed output has no <main>, and the integer 1 counts as true.
            Assert.Equal("Hi World! yes 1,2,orbb[World]", Generate(page, true, ("name", "World"), ("flag", 1), ("list", new[] { "a", "bb" })));
        }

        [Fact]
        public void OldTemplateEngineRules()
        {
            var chain = new Template("<%if a %>A<%elseif b %>B<%end %>.", "chain", null);
            // 0 is false and "x" is true, so the elseif branch gives B.
            Assert.Equal("B.", Generate(chain, false, ("a", 0), ("b", "x")));
            // "" and false are both false, and with no else branch nothing is written before the
            // dot.
            Assert.Equal(".", Generate(chain, false, ("a", ""), ("b", false)));
            chain = new Template("<%if a %>A<%elseif b %>B<%else %>C<%end %>.", "chain", null);
            Assert.Equal("C.", Generate(chain, false, ("a", 0), ("b", 0)));
            var empty = new Template("<%iterate x list %><%= x %><%else %>none<%end %>.", "empty", null);
            // The else of an iterate runs when the list is empty.
            Assert.Equal("none.", Generate(empty, false, ("list", new string[0])));
            // A null value passed to Replace removes every "o".
            Assert.Equal("Wrld", Generate(new Template("<%= name.Replace(\"o\", none) %>", "n", null), false, ("name", "World"), ("none", null)));
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // Under a culture that uses a comma as its decimal mark, the literal 1.5 still parses
            // and prints as 1.5.
            try { chain = new Template("<%= 1.5 %>", "f", null); } finally { CultureInfo.CurrentCulture = culture; }
            Assert.Equal("1.5", Generate(chain, false));
            // An unknown name inside if counts as false, but printing it throws.
            Assert.Equal("no", Generate(new Template("<%if missing %>yes<%else %>no<%end %>", "m", null), false));
            Assert.Throws<KeyNotFoundException>(() => Generate(new Template("<%= missing %>", "m", null), false));
            Assert.Throws<FormatException>(() => new Template("a <%= b", "e", null));
            Assert.Throws<NotImplementedException>(() => new Template("<%loop x %>", "e", null));
            // Assert.Throws matches the exact type, so a bad expression raises a plain Exception.
            Assert.Throws<Exception>(() => new Template("<%= ) %>", "e", null));

            var path = Write("file.tpl", "one <%= __template__ %>");
            var template = new Template(path);
            // __template__ holds the path of the file the template came from.
            Assert.Equal("one " + path, template.Generate());
            File.WriteAllText(path, "two");
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
            // A template built from a path re-reads its file once the write time is newer.
            Assert.Equal("two", template.Generate());
        }
    }
}
