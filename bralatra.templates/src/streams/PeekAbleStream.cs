/*
 * Forward cursor over a fixed array, with lookahead and a mark for copying out the span read since
 * marking.
 */
using System;

namespace bralatra.templates.streams {
	public class PeekAbleStream<T> {

		private T[] buffer;
		private int position;
		
		public int Position => position;
		public bool EndOfBuffer => position >= buffer.Length;

		public int MarkedPosition { get;set; }
		
		public PeekAbleStream(T[] buffer) {
			this.buffer = buffer;
		}
		
		public T Read() {
			if (position<buffer.Length)
				return buffer[position++];
			throw new IndexOutOfRangeException("Tried to read after end of buffer");
		}
		
		/// <summary>
		/// Looks shift elements ahead without moving; like Read, it throws past the end instead of
		/// returning a default.
		/// </summary>
		public T Peek(int shift = 0) {
			if (position + shift < buffer.Length)
				return buffer[position + shift];
			throw new IndexOutOfRangeException("Tried to peek after end of buffer");
		}
		
		public void Mark() {
			MarkedPosition = position;
		}
		
		/// <summary>
		/// Copies the elements from the mark up to the current position, e.g. Mark at 3 then two
		/// Reads gives the elements at 3 and 4.
		/// </summary>
		public T[] GetMarkedIntervall() {
			var result = new T[position-MarkedPosition];
			Array.Copy(buffer, MarkedPosition, result, 0, result.Length);
			return result;
		}
		
		public int Remaining => buffer.Length - position;
	}
}
