/*
 * Character stream over a char array, or over bytes decoded up front with the given encoding,
 * UTF-8 by default.
 */
using bralatra.templates.streams;
using System.Text;

namespace bralatra.templates.streams {
	public class CharStream : PeekAbleStream<char> {
		
		public CharStream(char[] buffer) : base(buffer) {
		
		}
		
		public CharStream(byte[] byteBuffer, Encoding encoding) :
			this(encoding.GetChars(byteBuffer)) {
			
		}
		
		public CharStream(byte[] byteBuffer) :
			this(Encoding.UTF8.GetChars(byteBuffer)) {
			
		}
	}
}
