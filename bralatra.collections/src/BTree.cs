/*
 * Implements a sorted dictionary as a self-balancing binary search tree whose order comes from a
 * Comparison delegate. Each TreeNode keeps parent and child links plus cached left and right side
 * depths, which Attach, Detach and UpdateAncestorDepths keep current as nodes move. Insert and
 * Remove change links only through Attach and Detach and then call Balance, which walks up toward
 * the head and rotates any node whose side depths differ by more than LimBalance. Lookups descend
 * by comparison from headNode, and ordered walks step through in-order successors and predecessors
 * by following Parent links.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace bralatra.collections {
    public class BTree<K,V> : IDict<K,V>, IDict {
        /// <summary>
        /// A node belongs to one tree and writes that tree's headNode directly when it becomes the
        /// root or is detached as the root.
        /// </summary>
        class TreeNode {
            public BTree<K,V> Tree { get; }
            public K Key { get; private set; }
            public V Value { get; set; }

            /// <summary>
            /// Cached side heights: zero for an empty side, otherwise the child's Depth plus one; a
            /// leaf has Depth 1, so a parent with a single leaf child gets a side depth of 2 and a
            /// Depth of 3.
            /// </summary>
            private int leftDepth;
            private int rightDepth;

            public TreeNode Parent { get; private set; }
            public int Depth => 1+Math.Max(LeftDepth, RightDepth);
            public int LeftDepth => leftDepth;
            public int RightDepth => rightDepth;
            public TreeNode Left { get; private set; }
            public TreeNode Right { get; private set; }
            
            public TreeNode(BTree<K,V> tree, K key, V value) {
                this.Tree = tree;
                this.Key = key;
                this.Value = value;
            }

            /// <summary>
            /// Links this node under parent on the side given by Comparison, or makes it the head
            /// when parent is null; detaches from any earlier parent first. The side depths of
            /// all ancestors follow.
            /// </summary>
            public void Attach(TreeNode parent) {
                if (Parent != null) Detach();
                if(parent==null) {
                    // Attaching with no parent overwrites headNode; every caller in this class
                    // detaches the old head before doing so.
                    Tree.headNode = this;
                    this.Parent = null;
                } else {
                    // Key equality is decided by the tree's Comparison, not Equals, so a key that
                    // compares as 0 is refused even when the objects differ.
                    var comparison = Tree.Comparison(Key,parent.Key);
                    if (comparison == 0) { 
                        throw new ArgumentException($"Key already exists in BTree ({Key})");
                    } else if (comparison < 0) {
                        if (parent.Left != null) throw new InvalidOperationException("Another Key is already attached to Parent (left)");
                        parent.Left = this;
                        // The side depth comes from this node's own cached depth, so a subtree
                        // carries its height with it when it is moved.
                        parent.leftDepth = Depth + 1;
                    } else if (comparison > 0) {
                        if (parent.Right != null) throw new InvalidOperationException("Another Key is already attached to Parent (right)");
                        parent.Right = this;
                        parent.rightDepth = Depth + 1;
                    }
                    this.Parent = parent;
                    parent.UpdateAncestorDepths();
                }
            }

            /// <summary>
            /// Unlinks this node from its parent and resets that side's depth to zero (the
            /// ancestors' depths follow); a parentless head node also clears the tree's head.
            /// </summary>
            public void Detach() {
                if(Parent!=null) {
                    if (Parent.Left == this) {
                        Parent.Left = null;
                        Parent.leftDepth = 0;
                    } else if (Parent.Right == this) {
                        Parent.Right = null;
                        Parent.rightDepth = 0;
                    }
                    // Depths are reset before Parent is cleared, because UpdateAncestorDepths
                    // climbs from the old parent through its Parent links.
                    Parent.UpdateAncestorDepths();
                    Parent = null;
                } else {
                    // Only the current head clears headNode, so detaching a node that is not
                    // attached anywhere changes nothing.
                    if (Tree.headNode == this) Tree.headNode = null;
                }
            }

            /// <summary>
            /// Sets each ancestor's side depth from the child below it, up to the head.
            /// </summary>
            void UpdateAncestorDepths() {
                // Example: a leaf attached under a leaf X sets X's side depth to 2, so X's Depth
                // becomes 3 and, if X is a left child, its parent's leftDepth becomes 4; the loop
                // keeps recomputing up to the head.
                for (var node = this; node.Parent != null; node = node.Parent) {
                    if (node.Parent.Left == node) node.Parent.leftDepth = node.Depth + 1;
                    else node.Parent.rightDepth = node.Depth + 1;
                }
            }

            public override string ToString()
            {
                return $"[TreeNode Key={Key} Value={Value}]";
            }
        }
        /// <summary>
        /// Root of the tree; null means empty.
        /// </summary>
        TreeNode headNode;

        /// <summary>
        /// Changed by Add and Remove only after the structural change succeeds, so a throwing
        /// insert leaves it unchanged.
        /// </summary>
        int count;

        public Comparison<K> Comparison { get; }
        public int Count => count;

        public bool Empty => count==0;

        /// <summary>
        /// Side depths of the head node, counted as on TreeNode: a single key gives 0 and 0, and a
        /// head with one leaf child gives 2 on that side.
        /// </summary>
        public int LeftDepth { get { if (headNode == null) return 0; return headNode.LeftDepth; } }
        public int RightDepth { get { if (headNode == null) return 0; return headNode.RightDepth; } }
        public int Depth => Math.Max(LeftDepth, RightDepth);
        /// <summary>
        /// Largest side-depth difference Balance leaves in place; with the default 2, a node whose
        /// sides are 0 and 3 is rotated, while 0 and 2 is not.
        /// </summary>
        int limBalance = 2;
        /// <summary>
        /// Only zero is rejected.
        /// </summary>
        public int LimBalance { get => limBalance; set { if (value == 0) throw new ArgumentException(nameof(value)); limBalance = value; } }
        public BTree() {
            // Without IComparable<K>, keys are ordered by hash code, so distinct keys with equal
            // hash codes count as duplicates.
            if(!typeof(K).GetInterfaces().Contains(typeof(IComparable<K>))) {
                Comparison = (x,y)=> {
                    return x.GetHashCode().CompareTo(y.GetHashCode());
                };
            } else Comparison = (x,y) => ((IComparable<K>)x).CompareTo(y);
            
        }
        /// <summary>
        /// The delegate decides both ordering and key equality; a result of 0 makes two keys the
        /// same entry.
        /// </summary>
        public BTree(Comparison<K> comparison) {
            this.Comparison = comparison;
        }
    
        public V this[K key] {
            get { var node = Find(key);
                if (node == null) throw new KeyNotFoundException();
                return node.Value;
            }
            // Setting a missing key adds it; setting an existing key replaces only its value and
            // keeps the stored key object.
            set {
                var node = Find(key);
                if (node == null) Add(key, value);
                else node.Value = value;
            }
        }

        public bool TryGet(K key, out V value) {
            var node = Find(key);
            if (node == null) { 
                value = default(V);
                return false;
            }
            value = node.Value;
            return true;
        }

        /// <summary>
        /// Insert throws ArgumentException for a key that compares equal to an existing one, before
        /// count is incremented.
        /// </summary>
        public virtual void Add(K key, V value) {
            var node = new TreeNode(this, key, value);
            Insert(node);
            count++;
        }

        /// <summary>
        /// An existing key keeps its old value, and nothing signals that the add was skipped.
        /// </summary>
        public virtual void TryAdd(K key, V value) {
            var node = Find(key);
            if (node == null) Add(key, value);
        }

        /// <summary>
        /// Throws KeyNotFoundException when absent; count drops only after the node is unlinked.
        /// </summary>
        public virtual void Remove(K key)
        {
            var node = Find(key);
            if (node == null) throw new KeyNotFoundException();
            Remove(node);
            count--;
        }

        public virtual bool TryRemove(K key) {
            var node = Find(key);
            if (node != null) {
                Remove(node);
                count--;
            }
            return node != null;
        }

        public bool ContainsKey(K key) => Find(key) != null;
        
        /// <summary>
        /// Linear in-order scan using the default equality of V.
        /// </summary>
        public bool ContainsValue(V value) => Values.Contains(value);

        public K GetKey(K key) { 
            if (TryGetKey(key, out K storedKey)) return storedKey;
            throw new KeyNotFoundException();
        }

        /// <summary>
        /// Returns the stored key object that compares equal to the given one, which can be a
        /// different object when Comparison matches on part of a key or on hash codes.
        /// </summary>
        public bool TryGetKey(K key, out K storedKey) {
            var node = Find(key);
            if (node == null) { 
                storedKey=default;
                return false;
            }
            storedKey = node.Key;
            return true;
        }

        /// <summary>
        /// Dropping the head makes every node unreachable; nodes are not detached one by one.
        /// </summary>
        public void Clear() {
            headNode = null;
            count = 0;
        }

        /// <summary>
        /// First and Last follow the leftmost or rightmost path from the head; an empty tree throws
        /// KeyNotFoundException.
        /// </summary>
        public K First() {
            var node = First(headNode);
            if (node != null) return node.Key;
            throw new KeyNotFoundException("BTree is empty");
        }
        public V FirstValue() {
            var node = First(headNode);
            if (node != null) return node.Value;
            throw new KeyNotFoundException("BTree is empty");
        }
        public bool TryGetFirstValue(out V value) {
            var node = First(headNode);
            if (node!=null) {
                value = node.Value; 
                return true;
            }
            value = default(V);
            return false;
        }

        public K Last() {
            var node = Last(headNode);
            if (node != null) return node.Key;
            throw new KeyNotFoundException("BTree is empty");
        }
        public V LastValue()
        {
            var node = Last(headNode);
            if (node != null) return node.Value;
            throw new KeyNotFoundException("BTree is empty");
        }
        public bool TryGetLastValue(out V value)
        {
            var node = Last(headNode);
            if (node != null)
            {
                value = node.Value;
                return true;
            }
            value = default(V);
            return false;
        }

        public K Previous(K current)
        {
            // Find gives null for a missing key and Previous(null) gives null, so this throws both
            // for a missing key and for the smallest key.
            var node = Previous(Find(current));
            if (node != null) return node.Key;
            throw new KeyNotFoundException();
        }
        public bool TryGetPrevious(K current, out K previous)
        {
            var node = Previous(Find(current));
            if (node != null)
            {
                previous = node.Key;
                return true;
            }
            previous = default(K);
            return false;
        }
        public bool TryGetPreviousValue(K current, out V previous)
        {
            var node = Previous(Find(current));
            if (node != null)
            {
                previous = node.Value;
                return true;
            }
            previous = default(V);
            return false;
        }
        public K Next(K current)
        {
            // Throws both for a missing key and for the largest key, which has no successor.
            var node = Next(Find(current));
            if (node != null) return node.Key;
            throw new KeyNotFoundException();
        }
        public bool TryGetNext(K current, out K next)
        {
            var node = Next(Find(current));
            if (node != null)
            {
                next = node.Key;
                return true;
            }
            next = default(K);
            return false;
        }
        public bool TryGetNextValue(K current, out V next)
        {
            var node = Next(Find(current));
            if (node != null)
            {
                next = node.Value;
                return true;
            }
            next = default(V);
            return false;
        }
        public K PreviousOrCurrent(K current)
        {
            if (!TryGetPreviousOrCurrent(current, out var key)) throw new KeyNotFoundException();
            return key;
        }
        /// <summary>
        /// Gives the key itself when present, else the greatest smaller key (the last key when no key
        /// is greater or equal); false when every key is greater.
        /// </summary>
        public bool TryGetPreviousOrCurrent(K current, out K previousOrCurrent)
        {
            if (Empty)
            {
                previousOrCurrent = default(K);
                return false;
            }
            // Example with keys 10, 20, 30: 20 gives 20; 25 finds 30 and steps back to 20; 35
            // finds nothing and falls back to 30; 5 finds 10, whose predecessor is null, so the
            // result is false.
            var node = FindFirstGE(current);
            if (node == null)
            {
                previousOrCurrent = Last();
            } else {
                var prevNode = Comparison(node.Key, current) == 0 ? node : Previous(node);
                if (prevNode == null)
                {
                    previousOrCurrent = default(K);
                    return false;
                }
                else previousOrCurrent = prevNode.Key;
            }
            return true;
        }
        /// <summary>
        /// Same search as TryGetPreviousOrCurrent, giving the value instead of the key.
        /// </summary>
        public bool TryGetPreviousOrCurrentValue(K current, out V previousOrCurrentValue)
        {
            if (Empty) {
                previousOrCurrentValue = default(V);
                return false;
            }
            var node = FindFirstGE(current);
            if (node == null)
            {
                previousOrCurrentValue = LastValue();
            } else {
                var prevNode = Comparison(node.Key, current) == 0 ? node : Previous(node);
                if (prevNode == null)
                {
                    previousOrCurrentValue = default(V);
                    return false;
                }
                else previousOrCurrentValue = prevNode.Value;
            }
            return true;
        }

        /// <summary>
        /// Leftmost node of the subtree, or null for a null start.
        /// </summary>
        TreeNode First(TreeNode node)
        {
            if (node == null) return null;
            while (node.Left != null) node = node.Left;
            return node;
        }

        TreeNode Last(TreeNode node)
        {
            if (node == null) return null;
            while (node.Right != null) node = node.Right;
            return node;
        }
        /// <summary>
        /// Descends from the head, going left for smaller keys and right for larger ones; null when
        /// the path runs out.
        /// </summary>
        TreeNode Find(K key)
        {
            var current = headNode;
            while(current!=null) {
                var comp = Comparison(key, current.Key);
                if (comp == 0) return current;
                if (comp < 0) current = current.Left;
                else current = current.Right;
            }
            return null;
        }

        /// <summary>
        /// The smallest key not below the target lies on the search path for the target, so
        /// tracking the best candidate along that path is enough. Example with 20 at the head and
        /// 30 as its right child, target 25: 20 is too small, 30 becomes the candidate, its left
        /// side is empty, so 30 is returned.
        /// </summary>
        TreeNode FindFirstGE(K key)
        {
            var current = headNode;
            TreeNode candidate = null;
            while (current != null)
            {
                if (Comparison(current.Key, key) >= 0)
                {
                    if ((candidate == null)|| (Comparison(current.Key, candidate.Key) < 0)) candidate = current;
                }
 
                var comp = Comparison(key, current.Key);
                if (comp == 0) return current;
                if (comp < 0) { 
                    if (current.Left == null) { 
                        return candidate; 
                    }
                    current = current.Left; 
                }
                else { 
                    if (current.Right == null) {
                        return candidate;
                    }
                    current = current.Right; 
                }
            } 
            return null;
        }

        /// <summary>
        /// In-order predecessor: the largest node of the left subtree if there is one, else the
        /// first ancestor reached from its right side; null for the smallest node or a null
        /// argument.
        /// </summary>
        TreeNode Previous(TreeNode node) {
            if (node?.Left != null) return Last(node.Left);
            while(node!=null) {
                if (node.Parent == null) return null;
                if (node.Parent.Right == node) return node.Parent;
                node = node.Parent;
            }
            return null;
        }

        /// <summary>
        /// In-order successor: the smallest node of the right subtree if there is one, else the
        /// first ancestor reached from its left side; null for the largest node or a null argument.
        /// </summary>
        TreeNode Next(TreeNode node)
        {
            if (node?.Right != null) return First(node.Right);
            while (node != null)
            {
                if (node.Parent == null) return null;
                if (node.Parent.Left == node) return node.Parent;
                node = node.Parent;
            }
            return null;
        }

        /// <summary>
        /// Walks down to the empty slot where the key belongs and links the node there with Attach,
        /// which also updates ancestor depths; rebalancing then starts at the parent of the node
        /// the new one hangs under.
        /// </summary>
        void Insert(TreeNode newNode)
        {
            if(headNode == null) {
                headNode = newNode;
            } else {
                var current = headNode;
                while(true) {
                    var comp = Comparison(newNode.Key, current.Key);
                    // Equal keys are refused before any link changes.
                    if (comp == 0) throw new ArgumentException("Key exists");
                    if(comp < 0) {
                        if(current.Left==null) { 
                            newNode.Attach(current); 
                            Balance(current.Parent);
                            break; 
                        }
                        current = current.Left;
                    } else {
                        if (current.Right == null)
                        {
                            newNode.Attach(current);
                            Balance(current.Parent);
                            break;
                        }
                        current = current.Right;
                    }
                }
            }
        }

        /// <summary>
        /// A node with two children is replaced by its in-order predecessor, the largest key of its
        /// left subtree; a node with at most one child is replaced by that child.
        /// </summary>
        void Remove(TreeNode node)
        {
            
            var parent = node.Parent;

            if (node.Left != null && node.Right != null)
            {
                var lastLeft = Last(node.Left);
                var lastParent = lastLeft.Parent;

                // The predecessor is the direct left child, so it has no right child: the right
                // subtree hangs there, and the left child then takes the removed node's place
                // under its parent, or becomes the head.
                if (lastParent == node)
                {
                    node.Detach();
                    node.Right.Attach(node.Left);
                    node.Left.Attach(parent);
                }
                else
                {
                    // Every piece is detached before reattaching, because Attach throws when a
                    // slot is already taken.
                    var lNode = node.Left;
                    var rNode = node.Right;

                    node.Detach();
                    if (lNode != null) lNode.Detach();
                    if (rNode != null) rNode.Detach();
                    
                    lastLeft.Detach();
                    // The predecessor was the right child of lastParent, so its left subtree,
                    // whose keys lie between the two, fits into the right slot it just freed.
                    if (lastLeft.Left != null) lastLeft.Left.Attach(lastParent);
                    // The predecessor moves into the removed node's slot and then takes both old
                    // children, whose keys are all smaller or all larger than it.
                    lastLeft.Attach(parent);
                    if (lNode != null) lNode.Attach(lastLeft);
                    if (rNode != null) rNode.Attach(lastLeft);
                }
                // Rebalancing starts at the node that took the removed node's place.
                Balance(lastLeft);
            } else { 
                node.Detach();
                // The single child, if any, takes the removed node's place; with no parent it
                // becomes the head.
                if (node.Left != null) node.Left.Attach(parent);
                else if (node.Right != null) node.Right.Attach(parent);
                Balance(parent);
            }
        }

        /// <summary>
        /// Right rotation: the left child rises into this node's slot, its right subtree becomes
        /// this node's left subtree, and this node becomes its right child. The node is detached
        /// first so the slot under its parent is free for the child.
        /// </summary>
        void RotateRight(TreeNode node) {
            var left = node.Left;
            var parent = node.Parent;
            
            node.Detach();

            left.Attach(parent);
            if (left.Right != null) left.Right.Attach(node);
            
            node.Attach(left);
        }

        /// <summary>
        /// Left rotation: the right child rises into this node's slot, its left subtree becomes
        /// this node's right subtree, and this node becomes its left child.
        /// </summary>
        void RotateLeft(TreeNode node)
        {
            var right = node.Right;
            var parent = node.Parent;

            node.Detach();

            right.Attach(parent);
            if (right.Left != null) right.Left.Attach(node);

            node.Attach(right);
        }

        /// <summary>
        /// Walks from the given node up to the head, rotating each node whose side depths differ by
        /// more than limBalance toward its shallower side; the parent is read before rotating so
        /// the walk continues above the node's original position.
        /// </summary>
        void Balance(TreeNode node) {
            while(node!=null) {
                var parent = node.Parent;
                
                var depthDifference = node.LeftDepth - node.RightDepth;

                if (depthDifference + limBalance < 0) RotateLeft(node);
                else if (depthDifference - limBalance > 0) RotateRight(node);
                
                node = parent;
            }
        }
        
        /// <summary>
        /// Yields nothing when the start key is absent; otherwise yields it and every larger key in
        /// order.
        /// </summary>
        public IEnumerable<K> KeysFrom(K first)
        {
            var current = Find(first);
            while (current != null) {
                yield return current.Key;
                current = Next(current);
            }
        }

        /// <summary>
        /// Starts at the smallest key not below the given one, so the start key need not be
        /// present.
        /// </summary>
        public IEnumerable<K> KeysGreaterEqual(K first)
        {
            var current = FindFirstGE(first);
            while(current!=null) {
                yield return current.Key;
                current = Next(current);
            }
        }


        /// <summary>
        /// The non-generic members cast their arguments, so arguments of the wrong type throw
        /// InvalidCastException.
        /// </summary>
        public void Add(object key, object value) => Add((K)key, (V)value);
        public void Remove(object key) => Remove((K)key);
        public bool ContainsKey(object key) => ContainsKey((K)key);
        public object this[object key] { get => this[(K)key]; set => this[(K)key] = (V)value; }

        /// <summary>
        /// Keys and Values are lazy in-order walks that step from node to successor.
        /// </summary>
        public IEnumerable<K> Keys { get {
                var node = First(headNode);
                while (node != null)
                {
                    yield return node.Key;
                    node = Next(node);
                }
            }
        }
        public IEnumerable<V> Values
        {
            get {
                var node = First(headNode);
                while (node != null)
                {
                    yield return node.Value;
                    node = Next(node);
                }
            }
        }

        IEnumerable IDict.Keys => Keys;
        IEnumerable IDict.Values => Values;
    }
}
