/*
 * Unit tests for the bralatra.collections types, each test building its own instances with no
 * shared state. The BTree tests cover map and set use, navigation, error cases and ordering. The
 * randomized test compares a BTree against a SortedSet under a fixed seed, so every run takes the
 * same path. The weak-dictionary test drops its only references inside a non-inlined helper and
 * forces a collection, then checks that entries whose referents are gone are no longer counted.
 * The Cache tests check eviction order and a second thread adding and removing keys during reads
 * and Clear calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using bralatra.collections;
using Xunit;

namespace bralatra.tests
{
    public class CollectionsTests
    {
        /// <summary>
        /// The Id field is mutable, so the identity-cache test can change an object's key after it
        /// has been added.
        /// </summary>
        class Item { public int Id; }

        [Fact]
        public void BTreeMapAndKeySet()
        {
            var map = new BTree<int, string>();
            // Add inserts new keys; the indexer below both inserts 40 and overwrites 50, so the
            // count ends at 9, not 10.
            foreach (var k in new[] { 50, 20, 80, 10, 30, 70, 90, 60 }) map.Add(k, "v" + k);
            map[40] = "v40";
            map[50] = "fifty";
            Assert.Equal(9, map.Count);
            Assert.Equal(new[] { 10, 20, 30, 40, 50, 60, 70, 80, 90 }, map.Keys);
            Assert.Equal("fifty", map[50]);
            Assert.True(map.TryGet(40, out var v) && v == "v40");
            // Next and Previous step from a present key: Next(50) is 60 and Previous(50) is 40.
            Assert.Equal((10, 90, 60, 40), (map.First(), map.Last(), map.Next(50), map.Previous(50)));
            // KeysGreaterEqual starts at the first key not below 65, which is 70; KeysFrom(80)
            // includes 80 itself.
            Assert.Equal(new[] { 70, 80, 90 }, map.KeysGreaterEqual(65));
            Assert.Equal(new[] { 80, 90 }, map.KeysFrom(80));
            map.Remove(50);
            Assert.False(map.ContainsKey(50));
            // Values follow key order, and 50's entry is gone after Remove.
            Assert.Equal(new[] { "v10", "v20", "v30", "v40", "v60", "v70", "v80", "v90" }, map.Values);

            // With one type parameter, BTree holds keys only; TryAdd of the existing "a" leaves
            // the set unchanged and does not throw.
            var set = new BTree<string>();
            set.AddRange(new[] { "b", "c", "a" });
            set.TryAdd("a");
            Assert.Equal(new[] { "a", "b", "c" }, set.Keys);
            Assert.True(set.ContainsKey("c"));
        }

        [Fact]
        public void BTreeKeepsOrderThroughRandomAddsAndRemoves()
        {
            var tree = new BTree<int, int>();
            var model = new SortedSet<int>();
            // A fixed seed makes the 3000 steps the same on every run, so a failure can be
            // reproduced.
            var random = new Random(7);
            for (int i = 0; i < 3000; i++)
            {
                // Only 200 possible keys, so repeats are common and about half of them turn into
                // removals.
                int k = random.Next(200);
                // SortedSet.Add returns false for a present key; in that case a coin flip removes
                // the key from both structures.
                if (model.Add(k)) tree.Add(k, -k);
                else if (random.Next(2) == 0) { model.Remove(k); tree.Remove(k); }
                // Every 50th step (0, 50, 100, …) compares keys and values in order; each value is
                // the negated key.
                if (i % 50 == 0)
                {
                    Assert.Equal(model, tree.Keys);
                    Assert.Equal(model.Select(x => -x), tree.Values);
                }
            }
            Assert.Equal(model.Count, tree.Count);
            Assert.True(tree.Depth < 20);
        }

        /// <summary>
        /// Has no comparer of its own; the set below must order such keys by GetHashCode.
        /// </summary>
        class HashKey { public int Hash; public override int GetHashCode() => Hash; }

        [Fact]
        public void BTreeBalancesAscendingKeysAndOrdersByHash()
        {
            // 1023 keys need at least 10 levels; Depth counts two per level below the head
            var tree = new BTree<int>();
            for (int i = 0; i < 1023; i++) tree.Add(i);
            Assert.InRange(tree.Depth, 18, 30);
            Assert.Equal(Enumerable.Range(0, 1023), tree.Keys);

            var a = new HashKey { Hash = int.MaxValue };
            var b = new HashKey { Hash = 0 };
            var c = new HashKey { Hash = -10 };
            var byHash = new BTree<HashKey>();
            byHash.AddRange(new[] { a, b, c });
            // The order -10, 0, int.MaxValue shows a signed comparison of hashes; int.MaxValue
            // minus -10 would overflow int if hashes were compared by subtraction.
            Assert.Equal(new[] { c, b, a }, byHash.Keys);
        }

        [Fact]
        public void BTreeErrorsAndPreviousOrCurrent()
        {
            var tree = new BTree<int, string>();
            // On an empty tree the Try form returns false, while First throws
            // KeyNotFoundException.
            Assert.False(tree.TryGetPreviousOrCurrent(5, out _));
            Assert.Throws<KeyNotFoundException>(() => tree.First());
            foreach (var k in new[] { 10, 20, 30 }) tree.Add(k, "v" + k);
            // Add rejects an existing key with ArgumentException, unlike the indexer setter.
            Assert.Throws<ArgumentException>(() => tree.Add(20, "x"));
            Assert.Throws<KeyNotFoundException>(() => tree[25]);
            Assert.Throws<KeyNotFoundException>(() => tree.Remove(25));
            // Next requires a present key that has a successor: 30 is the last key, and 25 is not
            // in the tree.
            Assert.Throws<KeyNotFoundException>(() => tree.Next(30));
            Assert.False(tree.TryRemove(25));
            Assert.False(tree.TryGetPrevious(10, out _));
            Assert.True(tree.TryGetNextValue(10, out var next) && next == "v20");
            Assert.Throws<KeyNotFoundException>(() => tree.Next(25));
            Assert.Throws<KeyNotFoundException>(() => tree.Previous(25));
            // The Try variants return false for the absent key 25 instead of throwing.
            Assert.False(tree.TryGetNext(25, out _) || tree.TryGetPrevious(25, out _) || tree.TryGetNextValue(25, out _) || tree.TryGetPreviousValue(25, out _));

            // the key itself when present, else the greatest smaller key, false when all keys are greater
            Assert.Equal((20, 20, 30), (tree.PreviousOrCurrent(20), tree.PreviousOrCurrent(25), tree.PreviousOrCurrent(99)));
            // The value form follows the same rule: 15 is absent, so it falls back to the key 10
            // and gives "v10".
            Assert.True(tree.TryGetPreviousOrCurrentValue(20, out var value) && value == "v20");
            Assert.True(tree.TryGetPreviousOrCurrentValue(15, out value) && value == "v10");
            Assert.False(tree.TryGetPreviousOrCurrent(5, out _));
            Assert.False(tree.TryGetPreviousOrCurrentValue(5, out _));
            Assert.Throws<KeyNotFoundException>(() => tree.PreviousOrCurrent(5));
        }

        [Fact]
        public void MappingBTreeKeysValuesByMapping()
        {
            // Items are keyed by their Id, so the tree is ordered by Id, whatever order they are
            // added in.
            var tree = new MappingBTree<int, Item>(i => i.Id);
            var a = new Item { Id = 2 };
            var b = new Item { Id = 1 };
            var c = new Item { Id = 3 };
            tree.Add(a); tree.Add(b); tree.Add(c);
            // Enumeration gives the items in key order: Ids 1, 2, 3.
            Assert.Equal(new[] { b, a, c }, tree.ToArray());
            Assert.Same(c, tree.Next(a));
            Assert.Same(b, tree.Previous(a));
            // Lookup goes by the mapped key, so a different instance with Id 3 is found.
            Assert.True(tree.Contains(new Item { Id = 3 }));
            // A second item with an existing Id is rejected like a duplicate key.
            Assert.Throws<ArgumentException>(() => tree.Add(new Item { Id = 2 }));
            Assert.True(tree.TryRemove(a));
            Assert.Equal(new[] { 1, 3 }, tree.Keys);
            // After a is removed, c (Id 3) is the last item, so Next(c) throws.
            Assert.Throws<KeyNotFoundException>(() => tree.Next(c));
        }

        [Fact]
        public void BTreeValueListAndSet()
        {
            // Holds several values per key, duplicates included, in insertion order within each
            // key.
            var list = new BTreeValueList<int, string>();
            list.Add(2, "x"); list.Add(1, "a"); list.Add(1, "b"); list.Add(1, "a");
            // Key 1's values keep insertion order a, b, a before key 2's x.
            Assert.Equal(new[] { "a", "b", "a", "x" }, list.Values);
            Assert.Equal(3, list.Count(1));
            // Shift takes the first value of the smallest key and Pop the last value of the
            // largest; taking x empties key 2, which removes the key.
            Assert.Equal("a", list.Shift());
            Assert.Equal("x", list.Pop());
            Assert.False(list.ContainsKey(2));
            list.Add(3, "x"); list.Add(3, "y"); list.Add(3, "x");
            // Pop takes from the end of key 3's x, y, x, which gives x, y, x again.
            Assert.Equal(new[] { "x", "y", "x" }, new[] { list.Pop(), list.Pop(), list.Pop() });
            // After Shift, key 1 holds b and a; removing both empties the list.
            list.Remove(1, "b"); list.Remove(1, "a");
            Assert.True(list.Empty);
            Assert.False(list.TryGet(1, out _));
            Assert.Throws<KeyNotFoundException>(() => list.Shift());
            // Removing a pair that is not present throws KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => list.Remove(1, "a"));
            // Null values are stored; ContainsValue(null) finds them, while a missing value still
            // gives false.
            list.Add(4, null);
            Assert.False(list.ContainsValue("x"));
            Assert.True(list.ContainsValue(null));

            // Unlike the list, a key's values here are distinct: a repeated pair fails TryAdd and
            // throws from Add.
            var set = new BTreeValueSet<int, string>();
            Assert.True(set.TryAdd(1, "a"));
            Assert.False(set.TryAdd(1, "a"));
            Assert.Throws<ArgumentException>(() => set.Add(1, "a"));
            set.Add(1, "b");
            Assert.Equal(2, set.Count(1));
            Assert.True(set.ContainsValue("b"));
            // Removing the key's last value removes the key itself.
            Assert.True(set.TryRemove(1, "a") && set.TryRemove(1, "b"));
            Assert.False(set.ContainsKey(1));
            set.Add(2, null);
            Assert.False(set.ContainsValue("x"));
        }

        /// <summary>
        /// Every instance has the hash 1, so the weak dictionary must tell keys apart by equality,
        /// which is reference equality here.
        /// </summary>
        class SameHash { public override int GetHashCode() => 1; }

        /// <summary>
        /// NoInlining keeps the new objects out of the test method's frame, so nothing references
        /// them once this returns and GC.Collect can reclaim them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void AddDropped(WeakKeyDictionary<object, string> keys, WeakValueDictionary<string, object> values)
        {
            keys.Add(new object(), "dropped");
            values.Add("dropped", new object());
        }

        [Fact]
        public void WeakDictionaries()
        {
            var keys = new WeakKeyDictionary<object, string>();
            var values = new WeakValueDictionary<string, object>();
            var k1 = new SameHash();
            var k2 = new SameHash();
            var v1 = new object();
            keys.Add(k1, "one");
            keys.Add(k2, "two");
            values["v"] = v1;
            AddDropped(keys, values);
            // The dropped entry still counts before the collection.
            Assert.Equal(3, keys.Count);
            Assert.Throws<ArgumentException>(() => keys.Add(k1, "again"));
            // The indexer replaces the value of an existing key, where Add throws.
            keys[k1] = "uno";
            Assert.Equal("uno", keys[k1]);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // After the collection only k1 and k2 remain, since the test still holds them.
            Assert.Equal(2, keys.Count);
            Assert.Equal(new[] { "two", "uno" }, keys.Values.OrderBy(s => s));
            Assert.Equal(2, keys.Keys.Count);
            Assert.Equal(2, keys.Count);
            Assert.Same(v1, values["v"]);
            Assert.False(values.TryGetValue("dropped", out _));
            // Only the "v" entry remains; the dropped value was collected.
            Assert.Single(values);
            Assert.True(keys.Remove(k2));
            Assert.Throws<KeyNotFoundException>(() => keys[k2]);
            // Keeps k1 and v1 reachable up to here, so they cannot be collected before the asserts
            // above.
            GC.KeepAlive(k1); GC.KeepAlive(v1);

            // Two equal strings built separately are two keys, because this dictionary compares
            // keys by reference, not by string equality.
            var byReference = new WeakKeyReferenceDictionary<string, int>();
            string s1 = new string('x', 3), s2 = new string('x', 3);
            byReference.Add(s1, 1);
            byReference.Add(s2, 2);
            Assert.Equal((1, 2, 2), (byReference[s1], byReference[s2], byReference.Count));
        }

        [Fact]
        public void CacheForgetsOldestFirst()
        {
            var cache = new Cache<int, string>();
            // Ensure adds a missing key; on an existing key it keeps the stored value, so key 1
            // stays "v1".
            for (int i = 1; i <= 4; i++) cache.Ensure(i, "v" + i);
            cache.Ensure(1, "new");
            Assert.True(cache.TryGet(1, out var v) && v == "v1");
            // Lowering the limit trims at once: 2 and 3 go, while 4 and key 1, touched last, stay.
            cache.MaxCacheSize = 2;
            Assert.Equal(2, cache.Count);
            Assert.False(cache.TryGet(2, out _));
            Assert.True(cache.TryGet(4, out _) && cache.TryGet(1, out _));
            // Forget with a key removes that entry; Forget with no argument empties the cache.
            cache.Forget(4);
            cache.Forget();
            Assert.Equal(0, cache.Count);
            // With the limit still 2, adding 1, 2, 3 drops 1, the oldest.
            for (int i = 1; i <= 3; i++) cache.Ensure(i, "v" + i);
            Assert.Equal(2, cache.Count);
            Assert.False(cache.TryGet(1, out _));
            Assert.True(cache.TryGet(2, out _) && cache.TryGet(3, out _));
        }

        [Fact]
        public void CacheUsedFromTwoThreads()
        {
            // each round moves the head of the trees; the key 0 stays until the Clear part
            var cache = new Cache<int, string>();
            cache.Ensure(0, "v0");
            Exception failure = null;
            // Starts a thread that adds and forgets keys 1 and 2 20000 times; any exception is
            // stored in failure, since an exception on that thread would not reach the test.
            System.Threading.Thread Writer() {
                var thread = new System.Threading.Thread(() => {
                    try
                    {
                        for (int round = 0; round < 20000; round++)
                        {
                            cache.Ensure(1, "v1"); cache.Ensure(2, "v2");
                            cache.Forget(1); cache.Forget(2);
                        }
                    }
                    catch (Exception e) { failure = e; }
                });
                thread.Start();
                return thread;
            }
            var writer = Writer();
            int misses = 0;
            while (writer.IsAlive) if (!cache.TryGet(0, out _)) misses++;
            Assert.Equal(0, misses);

            writer = Writer();
            while (writer.IsAlive) cache.Clear();
            Assert.Null(failure);
            // The writer may have re-added 1 or 2 after the last Clear; once they are forgotten,
            // Count 0 shows that Clear removed key 0 as well.
            cache.Forget(1); cache.Forget(2);
            Assert.Equal(0, cache.Count);
        }

        [Fact]
        public void ObjectIdentityCacheFollowsIds()
        {
            // Indexes objects by the Id the delegate reads.
            var cache = new ObjectIdentityCache(o => ((Item)o).Id);
            var a = new Item { Id = 1 };
            cache.Update(a);
            // Updating the same object twice is allowed.
            cache.Update(a);
            Assert.Same(a, cache[1]);
            a.Id = 5;
            // After Id changes, Update re-indexes the object under 5 and drops 1.
            cache.Update(a);
            Assert.Same(a, cache[5]);
            Assert.Throws<KeyNotFoundException>(() => cache[1]);
            // A different object with an Id already taken is rejected.
            Assert.Throws<ArgumentException>(() => cache.Update(new Item { Id = 5 }));
            cache.RemoveObject(a);
            Assert.Throws<KeyNotFoundException>(() => cache[5]);
            var b = new Item { Id = 2 };
            cache.Update(b);
            // RemoveIdentity frees Id 2, so the same object can be updated in again.
            cache.RemoveIdentity(2);
            cache.Update(b);
            Assert.Same(b, cache[2]);
        }

        [Fact]
        public void ArrayStreamReadsForward()
        {
            var stream = new ArrayStream<int>(new List<int> { 1, 2, 3 });
            // Next() and Next(2) look ahead from Current by 1 and 2 without moving it, as Current
            // 2 after MoveNext shows.
            Assert.Equal((1, 2, 3), (stream.Current, stream.Next(), stream.Next(2)));
            Assert.False(stream.EndOfStream);
            Assert.True(stream.MoveNext());
            Assert.Equal((2, 3), (stream.Current, stream.Next()));
            // The move onto the last item returns true; the next move returns false and sets
            // EndOfStream; a move after that throws.
            Assert.True(stream.MoveNext());
            Assert.False(stream.MoveNext());
            Assert.True(stream.EndOfStream);
            Assert.Throws<System.IO.EndOfStreamException>(() => stream.MoveNext());
        }

        [Fact]
        public void LinkedListMovesReaddedItems()
        {
            // Fully qualified to avoid a clash with System.Collections.Generic.LinkedList.
            var list = new bralatra.collections.LinkedList<int>();
            Assert.Null(list.FirstItem);
            var a = new LinkedListItem<int>(1);
            var b = new LinkedListItem<int>(2);
            // Adding an item that is already linked moves it to the end, so the order becomes b,
            // a.
            list.Add(a); list.Add(b); list.Add(a);
            Assert.Equal((b, a), (list.FirstItem, list.LastItem));
            list.Remove(b);
            // Removing an item that is no longer linked does nothing and does not throw.
            list.Remove(b);
            Assert.False(b.IsLinked);
            Assert.Same(a, list.FirstItem);
            Assert.Same(a, list.LastItem);
        }
    }
}
