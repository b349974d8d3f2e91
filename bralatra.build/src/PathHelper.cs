using System;
using System.Collections.Generic;
using System.IO;

namespace bralatra.build
{
    public static class PathHelper
    {

        public static IEnumerable<string> ResolvePattern(string pattern)
        {
            return ResolvePattern(pattern, Environment.CurrentDirectory);
        }

        public static IEnumerable<string> ResolvePattern(string pattern, string start)
        {
            var tokens = pattern.Split('/', StringSplitOptions.RemoveEmptyEntries);

            List<string> matches = new List<string>();
            collect(tokens, 0, start, matches);

            return matches;
        }

        private static void collect(string[] tokens,int depth,string currentPath,List<string> matches)
        {
            if (depth<tokens.Length - 1)
            {
                foreach (var subPath in Directory.GetDirectories(currentPath, tokens[depth]))
                {
                    collect(tokens, depth + 1, subPath, matches);
                }
            } else if (depth == tokens.Length-1)
            {
                // file mapping
                foreach (var file in Directory.GetFiles(currentPath, tokens[depth]))
                {
                    matches.Add(file);
                }
            } else
            {
                // A pattern with no tokens, such as "" or "/", starts at depth 0 with a length of
                // 0 and lands here.
                throw new Exception("serious bug");
            }
           
        }

    }
}
