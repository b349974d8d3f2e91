/*
 * Header-block readers. Both read lines up to the blank line that ends a header section, then
 * build a HeaderContainer from one Header per logical line. HTTP refuses continuation lines, while
 * MIME joins them onto the previous line.
 */
using System;
using System.Collections.Generic;
using bralatra.http;
using bralatra.http.exceptions;

namespace bralatra.http.message.parser
{
    public static class HTTP
    {
        public static HeaderContainer ReadHeader(System.IO.TextReader reader)
        {
            List<string> headerLines = new List<string>();
            // A line starting with whitespace is an obsolete folded continuation and is refused
            // with 400 Bad Request. Other lines are trimmed before parsing.
            for( string line = reader.ReadLine(); ! line.Equals(string.Empty); line = reader.ReadLine() )
                if (char.IsWhiteSpace(line[0]))
                    throw new BadRequestException();
                else
                    headerLines.Add(line.Trim());

            var httpHeaderContainer = new HeaderContainer();

            // Lines become Header objects only after the blank line that ends the block has been
            // read.
            foreach(var hl in headerLines)
                httpHeaderContainer.Add(new Header(hl));

            return httpHeaderContainer;
        }
    }

    public static class MIME
    {
        public static HeaderContainer ReadHeader(System.IO.TextReader reader)
        {
            var headerLines = new List<string>();

            // Unlike HTTP.ReadHeader, end of input also ends the block and lines are not trimmed.
            // A line starting with whitespace is appended to the previous one, whitespace
            // included, so "A: x" followed by " y" gives "A: x y".
            for( string line = reader.ReadLine(); ! string.IsNullOrEmpty(line); line = reader.ReadLine() )
                if (char.IsWhiteSpace(line[0]))
                    headerLines[headerLines.Count-1] = headerLines[headerLines.Count-1] + line;
                else
                    headerLines.Add(line);

            var httpHeaderContainer = new HeaderContainer();

            foreach(var hl in headerLines)
                httpHeaderContainer.Add(new Header(hl));

            return httpHeaderContainer;
        }
    }
}
