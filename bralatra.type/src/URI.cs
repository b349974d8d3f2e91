/*
 * Splits a URI string into scheme, authority, path, query and fragment in a single left-to-right
 * scan, then breaks the authority into user info, host and port. Constructors that take text go
 * through Parse followed by ParseAuthority, and Follow builds a new URI for a reference relative
 * to this one. ToString rebuilds the text from the parsed parts, and Equals and GetHashCode use
 * scheme, authority, path, query and fragment.
 */
using System;
using System.Text;


namespace bralatra.type
{
    public class URI
    {
        public string Scheme { get;private set; } = String.Empty;
        
        public string Authority { get;private set; } = String.Empty;

        public string[] UserInfo { get;private set; } = new string[0];

        public string Host { get;private set; } = String.Empty;

        public string Port { get;private set; } = String.Empty;

        public string Path { get;private set; } = String.Empty;

        public string Query { get;private set; } = String.Empty;

        public string Fragment { get;private set; } = String.Empty;
        
        private URI()
        {
        }

        public URI( string uri )
        {
            Parse(uri);
            ParseAuthority();
        }

        /// <summary>
        /// The path is appended right after the authority, so it should begin with '/', '?' or '#'
        /// to stay out of the host and port.
        /// </summary>
        public URI( string scheme, string authority, string path)
        {
            Parse($"{scheme}://{authority}{path}");
            ParseAuthority();
        }
        
        /// <summary>
        /// Takes the parts as given without scanning them; only the authority is split.
        /// </summary>
        public URI( string scheme, string authority, string path, string query, string fragment)
        {
            Scheme = scheme;
            Authority = authority;
            Path = path;
            Query = query;
            Fragment = fragment;
            ParseAuthority();
        }
        
        /// <summary>
        /// Keeps the scheme and authority of uri; the new path, query and fragment come from path
        /// alone.
        /// </summary>
        public URI( URI uri, string path)
        {
            Parse($"{uri.Scheme}://{uri.Authority}{path}");
            ParseAuthority();
        }

        /// <summary>
        /// With Path "/a/b": "/x" gives "/x", "c" gives "/a/c", and "?q=1" gives path "/a/b" with
        /// query "q=1"; with Path "/a/", "c" gives "/a/c". The current query and fragment are never
        /// carried over.
        /// </summary>
        public URI Follow(string path)
        {
            if(path.StartsWith("/",StringComparison.InvariantCulture)){
                return new URI( Scheme, Authority, path );
            }else if( Path.EndsWith( "/", StringComparison.InvariantCulture ) || path.StartsWith( "?", StringComparison.InvariantCulture ) || path.StartsWith( "#", StringComparison.InvariantCulture ) )
            {
                return new URI( Scheme, Authority, $"{Path}{path}" );
            }else
            {
                int sc = Path.LastIndexOf( '/' );
                // With no slash in Path, Max turns -1 into 0, so "c" on an empty path becomes
                // "/c".
                return new URI( Scheme, Authority, $"{Path.Substring( 0, Math.Max( sc, 0 ) )}/{path}" );
            }
        }
        
        private void Parse( string uri )
        {
            char[] p = uri.ToCharArray();
            int index = 0;

            /* SCHEME */
            do
            {
                if(p[index] == ':') break;
            }
            while( ++index < p.Length );

            // A colon at index 0 or 1 is refused, so a one-letter scheme such as "c:" throws
            // FormatException.
            if( index < 2 )
            {
                throw new FormatException( $"URL malformed: {uri}" );
            }

            Scheme = new string( p, 0, index );
            ++index;

            int si;
            /* Authority */

            if(index < p.Length)
            {
                // Only "//" right after the colon starts an authority, which ends at the next '/',
                // '?' or '#'; "mailto:x@y" therefore has no authority and the path "x@y".
                if( p.Length - index > 1 && p[index] == '/' && p[index+1] == '/' )
                {
                    index+=2;
                    si = index;
                    while( si < p.Length && p[si] != '/' && p[si] != '?' && p[si] != '#' ) si++;
                    Authority = new string( p, index, si - index );
                    index = si;
                }
            }
            
            /* PATH */
            si = index;
            while( si < p.Length && p[ si ] != '?' && p[ si ] != '#' ) si++;

            Path = new string( p, index, si - index );
            index = si;
            
            if( index < p.Length )
            {
                if( p[ index ] == '?' )
                {
                    ++index;
                    si = index;
                    while( si < p.Length && p[ si ] != '#' ) si++;

                    Query = new string( p, index, si - index );
                    index = si;
                }

                // The fragment also stops at the next '#', so a second '#' leaves characters
                // unread and fails the check below.
                if( index < p.Length && p[ index ] == '#' )
                {
                    ++index;
                    si = index;
                    while(si < p.Length && p[si] != '#' ) si++;
                    Fragment = new string( p, index, si - index );
                    index = si;
                }
            }
                
            if( index < p.Length ){
                throw new FormatException( $"Malformed URI: {uri}" );
            }
        }
        
        private void ParseAuthority( )
        {
            // With no '@', index is -1 and the +1 below makes the host start at 0.
            int index = Authority.IndexOf( '@' );
            if( index != -1 ){
                // Split on ':', so "u:p" gives UserInfo {"u", "p"}.
                UserInfo = Authority.Substring(0,index).Split(':');
            }
            index += 1;
                
            // The port starts at the first ':' after the user info; "u@h:8080" gives Host "h" and
            // Port "8080".
            int portIndex = Authority.IndexOf( ':',index );
            if(portIndex != -1 )
            {
                Host = Authority.Substring( index, portIndex-index );
                Port = Authority.Substring( portIndex+1 );
            }else
            {
                Host = Authority.Substring( index );
            }
        }
        
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Scheme);
            sb.Append(':');
            if( !String.Empty.Equals(Authority))
            {
                sb.Append("//");
                // Only the first user-info element is written, so "u:p@h" comes back as "u@h".
                if(UserInfo.Length > 0)
                {
                    sb.Append(UserInfo[0]);
                    sb.Append('@');
                }
                sb.Append(Host);
                if( !String.Empty.Equals(Port))
                {
                    sb.Append(':');
                    sb.Append(Port);
                }
            }
            sb.Append(Path);

            if(!String.Empty.Equals(Query))
            {
                sb.Append("?");
                sb.Append(Query);
            }

            if(!String.Empty.Equals(Fragment))
            {
                sb.Append('#');
                sb.Append(Fragment);
            }
            return sb.ToString();
        }

        private int GetHashCode(string s)
        {
            // Null parts, possible through the five-part constructor, hash as -1 instead of
            // throwing.
            if(s == null) return -1;
            return s.GetHashCode();
        }
        
        public override int GetHashCode()
        {
            return (
                GetHashCode(Scheme) ^
                GetHashCode(Authority) ^
                GetHashCode(Path) ^
                GetHashCode(Query) ^
                GetHashCode(Fragment)
            );
        }
        
        public override bool Equals(object obj)
        {
            if(obj is URI )
            {
                URI u = obj as URI;
                // Compares the same five parts that GetHashCode combines, so equal URIs hash
                // equally.
                return (
                    Scheme.Equals(u.Scheme) 
                    && Authority.Equals(u.Authority)
                    && Path.Equals(u.Path)
                    && Query.Equals(u.Query)
                    && Fragment.Equals(u.Fragment)
                );
            }
            return false;
        }
    }
}
