/*
 * Turns configuration text into a ConfigurationContainer tree by recursive descent over tokens.
 * Statements take the form "name: values ;" and are added to the current container. Sections take
 * the form "name [key] { ... }" and become child containers, each parsed recursively until its
 * closing brace. Parsing always adds to RootContainer, so successive Parse calls accumulate into
 * one tree.
 */
using System;
using System.Linq;
using ln.parse.tokenizer;

namespace bralatra.application.configuration
{
    public class ConfigurationParser
    {
        /// <summary>
        /// Shared by all instances and created once in the static constructor.
        /// </summary>
        private static Tokenizer configurationTokenizer;

        public ConfigurationContainer RootContainer { get; }

        static ConfigurationParser()
        {
            configurationTokenizer = Tokenizer.CreateDefaultTokenizer();
        }

        public ConfigurationParser()
        {
            RootContainer = new ConfigurationContainer();
        }
        
        public ConfigurationParser(ConfigurationContainer rootContainer)
        {
            RootContainer = rootContainer;
        }

        public void Parse(string source)
        {
            // The predicate drops whitespace tokens, so the grammar below never sees them.
            Parse(configurationTokenizer.Parse(source,(token)=>!(token is Token.WhiteSpaceToken)));
        }

        public void Parse(Token[] tokens)
        {
            System.Collections.Generic.Queue<Token> queue = new System.Collections.Generic.Queue<Token>(tokens);
            ParseContainer(queue,RootContainer);
        }
        
        private void ParseContainer(System.Collections.Generic.Queue<Token> queue, ConfigurationContainer container)
        {
            while (queue.Count>0)
            {
                Token token = queue.Dequeue();

                // A closing brace ends the current section and returns to the caller. At root
                // level it stops parsing.
                if (token is Token.BracketToken && ("}".Equals(token.Value)))
                {
                    return;
                }
                
                if (token is Token.IdentifierToken)
                {
                    Token nextToken = queue.Dequeue();
                    
                    if (nextToken is Token.OperatorToken && ":".Equals(nextToken.Value))
                    {
                        System.Collections.Generic.List<object> objects = new System.Collections.Generic.List<object>();
                        Token objectToken;
                        
                        // Collects each token's NativeValue up to the ';' operator. Running out of
                        // tokens first makes Dequeue throw InvalidOperationException. Example:
                        // "port: 80 ;" adds a statement named port with one argument.
                        while (!((objectToken= queue.Dequeue()) is Token.OperatorToken && ";".Equals(objectToken.Value)))
                        {
                            objects.Add(objectToken.NativeValue);
                        }
                        
                        container.AddStatement(token.Value, objects.ToArray());
                    } else
                    {
                        Token containerKeyToken = null;
                        
                        // One optional token between the name and '{' is the section key, as in
                        // "server main { ... }".
                        if (!(nextToken.Is<Token.BracketToken>("{")))
                        {
                            containerKeyToken = nextToken;
                            nextToken = queue.Dequeue();
                        }
                        
                        if (!(nextToken.Is<Token.BracketToken>("{")))
                        {
                            throw new FormatException($"expected '{{' at {nextToken.TextPosition}");
                        }

                        // Sections without a key take the empty key, as GetOrCreate(name) does.
                        ConfigurationContainer childContainer = new ConfigurationContainer(container, token.Value, containerKeyToken?.NativeValue ?? "");
                        
                        // The recursion returns at the matching '}', and the loop continues with
                        // the parent's remaining tokens. A second section with the same name and
                        // key throws from the children dictionary instead of merging.
                        ParseContainer(queue,childContainer);
                    }
                }
                else
                {
                    // Only identifiers may start a statement or a section, so anything else, such
                    // as a stray ';', stops parsing with this exception.
                    throw new FormatException($"unexepected token: {token.Value}");
                }
            }
            
        }
       
    }
}
