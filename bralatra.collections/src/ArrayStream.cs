/*
 * Wraps a sequence as an array with a movable cursor: Position indexes Current, Next(n) peeks n
 * places ahead without moving, and MoveNext advances until EndOfStream.
 */
using System.Linq;
using System.Collections.Generic;

namespace bralatra.collections {
    public class ArrayStream<T> {
        public T[] Elements { get; }
        public int Position { get; set; }
        
        public ArrayStream(T[] elements) {
            // The array is kept as given rather than copied, so later writes to it show through
            // this stream.
            Elements = elements;
            Position = 0;
        }
        public ArrayStream(IEnumerable<T> elements) {
            Elements = elements.ToArray();
            Position = 0;
        }

        public T Current => Elements[Position];
        public T Next() => Next(1);
        public T Next(int forward) => Elements[Position + forward];
        /// <summary>
        /// Throws when the cursor is already past the last element; otherwise it steps and reports
        /// whether the new position still holds an element, so with 2 elements the first call
        /// returns true and the second false.
        /// </summary>
        public bool MoveNext() {
            if (Position >= Elements.Length) throw new System.IO.EndOfStreamException();
            Position++;
            return Position < Elements.Length;
        }
        public bool EndOfStream => Position >= Elements.Length;
    }
}
