/*
 * Implements a circular doubly linked list around a sentinel head item, with items held by callers
 * so they can be moved or removed in constant time. An unlinked item points to itself, which is
 * how IsLinked and Add tell whether it is already in a list.
 */
using System.Collections.Generic;
namespace bralatra.collections {
    public class LinkedList<T> {

        public LinkedListItem<T> FirstItem { get { if (head.Next == head) return null; return head.Next; } }
        public LinkedListItem<T> LastItem { get { if (head.Previous == head) return null; return head.Previous; } }

        public LinkedListItem<T> Head => head;

        LinkedListItem<T> head = new LinkedListItem<T>();

        public LinkedList() {

        }

        public void Clear() {
            // Replaces the sentinel with a fresh one, so the list reads as empty.
            head = new LinkedListItem<T>();
        }

        public void Add(LinkedListItem<T> item) {
            // An item already in a list is unlinked first, so Add also moves an existing item to
            // the end.
            if(item.Previous!=item) { 
                Remove(item);
            } 
            // The item goes between the current last item and the sentinel, that is, at the tail.
            item.Next = head;
            item.Previous = head.Previous;
            item.Previous.Next = item;
            item.Next.Previous = item;
        }
        public void Remove(LinkedListItem<T> item) {
            // After unlinking, the item points to itself again, so IsLinked becomes false.
            item.Previous.Next = item.Next;
            item.Next.Previous = item.Previous;
            item.Next = item;
            item.Previous = item;
        }
    }

    public class LinkedListItem<T>
    {
        public LinkedListItem<T> Previous;
        public LinkedListItem<T> Next;
        public T Value;
        public bool IsLinked => Previous != this;
        public LinkedListItem() { 
            Previous = this; 
            Next = this;
        }

        public LinkedListItem(T value) : this() { 
            this.Value = value;
        }
    }
}
