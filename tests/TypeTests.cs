/*
 * Tests the type helpers: IPv6 addresses and networks (IPv4 kept in IPv4-mapped form), MAC,
 * Endpoint and URI values, and Cast conversions. It also covers byte-array and stream extensions
 * with selectable byte order, Date, the Unix time helpers, Promise settling, and RPCContainer
 * dispatch of calls to module methods. Calculator is the RPC module fixture. Trickle is a stream
 * that returns at most one byte per Read, so the readers must loop until they have enough bytes.
 * Wait polls a promise until it settles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using bralatra.type;
using bralatra.type.rpc;
using Xunit;

namespace bralatra.tests
{
    public class TypeTests
    {
        /// <summary>
        /// Public methods are callable by RPC, and so is the private Secret because of [Publish];
        /// the unmarked private Hidden is not found. The two Count overloads test overload
        /// selection.
        /// </summary>
        public class Calculator
        {
            public int Add(int a, int b) => a + b;
            public string Join(string[] parts) => string.Join("+", parts);
            public Guid Echo(Guid g) => g;
            public void Fail() => throw new InvalidOperationException("no");
            public int Count(int[] values, int? more) => values.Length + (more ?? 0);
            public int Count(long[] values, long? more) => values.Length + (int)(more ?? 0);
            [Publish] int Secret() => 7;
            int Hidden() => 8;
        }

        class Trickle : MemoryStream
        {
            public Trickle(byte[] bytes) : base(bytes) { }
            /// <summary>
            /// Both Read overloads are capped at one byte, so any multi-byte read needs repeated
            /// calls.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1));
            public override int Read(Span<byte> buffer) => base.Read(buffer.Slice(0, Math.Min(buffer.Length, 1)));
        }

        /// <summary>
        /// Fails after 5 s if the promise is still PENDING, then returns its value.
        /// </summary>
        static T Wait<T>(Promise<T> p)
        {
            Assert.True(SpinWait.SpinUntil(() => p.State != PromiseState.PENDING, 5000));
            return p.Value;
        }

        [Fact]
        public void TypesJob()
        {
            IPv6 net = IPv6.Parse("192.168.1.10/24");
            // The IPv4 /24 is stored in mapped form, so the prefix becomes 24 + 96 = 120; ToCIDR
            // keeps the host bits.
            Assert.Equal("::ffff:192.168.1.10/120", net.ToCIDR());
            // Network clears the host bits, and the resulting network contains .200.
            Assert.True(net.Network.Contains(IPv6.Parse("192.168.1.200")));
            Assert.Equal(IPAddress.Parse("192.168.1.10"), (IPAddress)net);
            // Leading zeros are dropped, and the run of zero groups is compressed to "::".
            Assert.Equal("2001:db8::1", IPv6.Parse("2001:0db8:0:0:0:0:0:1").ToString());
            Assert.Equal(new Endpoint(IPv6.Loopback, 80), new Endpoint(new IPEndPoint(IPAddress.IPv6Loopback, 80)));
            // Colons and lower case are accepted; the output uses upper-case hex and dashes.
            Assert.Equal("00-1A-2B-3C-4D-5E", new MAC("00:1a:2b:3c:4d:5e").ToString());
            URI uri = new URI("http://user:pw@example.org:8080/a/b?x=1#top");
            Assert.Equal(new[] { "example.org", "8080", "/a/b", "x=1", "top" }, new[] { uri.Host, uri.Port, uri.Path, uri.Query, uri.Fragment });
            // Follow replaces the last segment "b" with "c"; the user is kept and the password is
            // dropped from the text.
            Assert.Equal("http://user@example.org:8080/a/c", uri.Follow("c").ToString());

            Assert.Equal(42, Cast.To<int>("42"));
            Assert.Equal(IPv6.Loopback, Cast.To<IPv6>("::1"));
            Assert.Equal(DayOfWeek.Friday, Cast.To<DayOfWeek>("Friday"));
            // Each element is converted on its own, so the long 1 and the string "2" both become
            // int.
            Assert.Equal(new[] { 1, 2 }, Cast.To<int[]>(new object[] { 1L, "2" }));

            // true gives big-endian bytes, printed 01020304.
            byte[] bytes = 0x01020304.GetBytes(true);
            Assert.Equal("01020304", bytes.ToHexString());
            Assert.Equal(0x01020304, bytes.GetInt(true));
            int offset = 0;
            // Each read moves offset by 2 and returns the array, so the calls chain. hi is read
            // big-endian as 0x0102; lo uses the default order, giving 03 04 as 0x0403; offset ends
            // at 4.
            bytes.GetUShort(ref offset, out ushort hi, Endianess.BIG).GetUShort(ref offset, out ushort lo);
            Assert.Equal((0x0102, 0x0403, 4), ((int)hi, (int)lo, offset));
            MemoryStream ms = new MemoryStream();
            ms.WriteUInteger(258);
            ms.WriteShort(-2, true);
            ms.WriteDouble(1.5, true);
            // 258 = 0x102 is written as 00000102 with no flag; -2 as a short is FFFE; 1.5 as a
            // double is 3FF8000000000000.
            Assert.Equal("00000102FFFE3FF8000000000000", ms.ToArray().ToHexString());
            ms.Position = 0;
            Assert.Equal((258u, (short)-2, 1.5), (ms.ReadUInteger(), ms.ReadShort(true), ms.ReadDouble(true)));

            Promise<int> p = new Promise<int>((res, rej) => res(20));
            // The Then callback settles the new promise, mapping 20 to "21".
            Assert.Equal("21", Wait(p.Then<string>((v, res, rej) => res((v + 1).ToString()))));
            // The int 3 converts to a settled promise, and All keeps the input order.
            Assert.Equal(new[] { 20, 3 }, Wait(Promise<int>.All(new Promise<int>[] { p, 3 })));

            RPCContainer rpc = new RPCContainer();
            rpc.Add("calc", new Calculator());
            // The long arguments 2L and 3L are converted to Add's int parameters.
            Assert.Equal(5, rpc.Invoke(new RPCCall { ModuleName = "calc", MethodName = "Add", Parameters = new object[] { 2L, 3L } }).Result);

            // Date converts to a DateTime at midnight, and the 2024 leap day is valid.
            DateTime day = new Date(2024, 2, 29);
            Assert.Equal(new DateTime(2024, 2, 29), day);
            // EPOCH plus 1500 ms is 1.5 s, and 86400 s back from the epoch is one day.
            Assert.Equal(1.5, DateTimeExtensions.EPOCH.AddMilliseconds(1500).ToUnixTimeSeconds());
            Assert.Equal(DateTimeExtensions.EPOCH.AddDays(1), 86400.0.FromUnixTimeSeconds());
        }

        [Fact]
        public void IPv6Forms()
        {
            foreach (string s in new[] { "::", "::1", "1::", "fe80::1:2", "1:2:3:4:5:6:7:8", "::ffff:10.0.0.1" })
                Assert.Equal(s, IPv6.Parse(s).ToString());
            Assert.Equal("0000:0000:0000:0000:0000:ffff:0a00:0001", IPv6.Parse("10.0.0.1").ToString(false));
            // "::/0" returns the shared ANY instance.
            Assert.Same(IPv6.ANY, IPv6.Parse("::/0"));
            Assert.Equal("fe80::/10", IPv6.Parse("fe80::1/10").Network.ToCIDR());
            Assert.Throws<FormatException>(() => IPv6.Parse("1.2.3.4.5"));
            Assert.Throws<FormatException>(() => IPv6.Parse("1:2:3:4:5:6:7:8:9"));
            Assert.Equal("64:ff9b::c000:201", IPv6.Parse("64:ff9b::192.0.2.1").ToString());

            IPv6 a = IPv6.Parse("2001:db8::ffff");
            Assert.Equal(a, new IPv6(a.ToBytes()));
            // The CIDR bytes round-trip the prefix length along with the address.
            Assert.Equal(new IPv6(a, 64), new IPv6(new IPv6(a, 64).ToCIDRBytes()));
            // ++ carries: ::ffff + 1 becomes ::1:0, and subtracting 2 then gives ::fffe.
            Assert.Equal("2001:db8::1:0", (++a).ToString());
            Assert.Equal("2001:db8::fffe", (a - 2).ToString());
            // A mapped IPv4 address packs to its 4 bytes.
            Assert.Equal(new byte[] { 10, 0, 0, 1 }, IPv6.Parse("10.0.0.1").ToPackedBytes());
            Assert.True(IPv6.Parse("::1").Equals(IPAddress.IPv6Loopback));
            Assert.False(IPv6.Parse("10.0.0.0/8").Contains(IPv6.Parse("11.0.0.0/8")));
            // Disjoint /8 networks do not contain each other, and a /16 does not contain the wider
            // /8.
            Assert.False(IPv6.Parse("10.0.0.0/16").Contains(IPv6.Parse("10.0.0.0/8")));
            Assert.Equal(new[] { "::ffff:10.0.0.0/122", "::ffff:10.0.0.64/122", "::ffff:10.0.0.128/122", "::ffff:10.0.0.192/122" },
                IPv6.Parse("10.0.0.0/24").Split(2).Select(n => n.ToCIDR()));
            // A single host (/128) cannot be split.
            Assert.Throws<ArgumentOutOfRangeException>(() => IPv6.Parse("::1").Split(1));
        }

        [Fact]
        public void MacEndpointAndUri()
        {
            MAC mac = new MAC("00-1a-2b-3c-4d-5e");
            Assert.Equal(new MAC(new byte[] { 0, 0x1a, 0x2b, 0x3c, 0x4d, 0x5e }), mac);
            // Comparison follows byte order, so ...5e sorts before ...5f.
            Assert.True(mac.CompareTo(new MAC("00:1a:2b:3c:4d:5f")) < 0);
            // Too few bytes is rejected.
            Assert.Throws<ArgumentException>(() => new MAC("00:11:22"));

            // An IPEndPoint converts to Endpoint implicitly and back to EndPoint by cast.
            Endpoint ep = new IPEndPoint(IPAddress.Loopback, 81);
            Assert.NotEqual(ep, new Endpoint(IPAddress.Loopback, 82));
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 81), (EndPoint)ep);

            URI mail = new URI("mailto:a@b.c");
            // mailto has an empty authority, and the address sits in the path.
            Assert.Equal(("mailto", "", "a@b.c", "mailto:a@b.c"), (mail.Scheme, mail.Authority, mail.Path, mail.ToString()));
            Assert.Throws<FormatException>(() => new URI("x:y"));
            Assert.Throws<FormatException>(() => new URI("http://h/p#a#b"));
            URI dir = new URI("https://h/a/");
            Assert.Equal(new[] { "https://h/a/b", "https://h/x", "https://h/a/?q", "https://h/a/#f" },
                new[] { dir.Follow("b"), dir.Follow("/x"), dir.Follow("?q"), dir.Follow("#f") }.Select(u => u.ToString()));
            // A base with no path resolves "c" at the root and keeps the port.
            Assert.Equal("http://h:81/c", new URI("http://h:81").Follow("c").ToString());
        }

        [Fact]
        public void ByteArrays()
        {
            byte[] b = { 1, 2, 3, 4, 5, 6 };
            // The default is little-endian: bytes 3, 4 at offset 2 read as 0x0403, while true
            // reads them as 0x0304.
            Assert.Equal((ushort)0x0403, b.GetUShort(2, false));
            Assert.Equal((ushort)0x0304, b.GetUShort(2, true));
            Assert.Equal((short)0x0403, b.GetShort(2));
            // The bytes 3, 4, 5, 6 read little-endian give 0x06050403; GetUInt with no offset
            // starts at 0.
            Assert.Equal(0x06050403, b.GetInt(2));
            Assert.Equal(0x03040506u, b.GetUInt(2, true));
            Assert.Equal(0x04030201u, b.GetUInt());
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0, 1 }, 1L.GetBytes(true));
            Assert.Equal(new byte[] { 1, 0 }, ((ushort)1).GetBytes());

            // Slice(4) runs to the end, and a negative start counts from the end.
            Assert.Equal(new byte[] { 5, 6 }, b.Slice(4));
            int at = -2;
            Assert.Equal(new byte[] { 5, 6 }, b.Slice(-2));
            Assert.Equal(new byte[] { 5, 6 }, b.Slice(ref at));
            // The ref form moves at past the slice, to 6.
            Assert.Equal(6, at);
            // A negative end stops that many bytes before the end.
            Assert.Equal(new byte[] { 2, 3, 4, 5 }, b.Slice(1, -1));
            int cursor = 1;
            // From cursor 1, the code takes the bytes 2, 3 and then the byte 4, leaving the cursor
            // at 4.
            b.GetBytes(ref cursor, 2, out byte[] two).GetByte(ref cursor, out byte four);
            Assert.Equal(new byte[] { 2, 3 }, two);
            Assert.Equal((4, 4), ((int)four, cursor));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7 }, b.Concat(new byte[] { 7 }));
            // Combine keeps each value once.
            Assert.Equal(new[] { 1, 2, 3 }, new[] { 1, 2, 2 }.Combine(new[] { 3, 1 }).OrderBy(x => x));
            // Remove also collapses the duplicate 2, leaving one 2.
            Assert.Equal(new[] { 2 }, new[] { 1, 2, 2 }.Remove(new[] { 1 }));
            byte[] copy = b.Slice();
            // Slice() copies the array. BigEndian returns the same array, here reversed in place,
            // so the copy starts with 6.
            Assert.Same(copy, copy.BigEndian());
            Assert.Equal(6, copy[0]);

            Assert.Equal(new byte[] { 0x0a, 0xff }, "0aFF".BytesFromHexString());
            // A hex string of odd length is rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => "abc".BytesFromHexString());
            // The hex column is padded to a fixed width, and the text column shows the
            // non-printable 0x0A as '.'.
            Assert.Equal("41 0A " + new string(' ', 42) + "  A." + Environment.NewLine, new byte[] { 0x41, 0x0a }.HexDump());
            // Values beyond the decimal range are clamped to MaxValue.
            Assert.Equal(decimal.MaxValue, 1e30.ToDecimal());
        }

        [Fact]
        public void StreamsAndCasts()
        {
            MemoryStream ms = new MemoryStream();
            ms.WriteInteger(1);
            ms.WriteUShort(0x0102, true);
            ms.WriteLong(-2L, true);
            ms.WriteULong(3UL);
            ms.WriteFloat(1f, true);
            ms.WriteByte('A');
            ms.WriteBytes(new byte[] { 9 });
            // WriteInteger gives 01000000, WriteULong gives 0000000000000003, and WriteByte(char)
            // writes the single byte 0x41 for 'A'.
            Assert.Equal("01000000" + "0102" + "FFFFFFFFFFFFFFFE" + "0000000000000003" + "3F800000" + "4109", ms.ToArray().ToHexString());
            // A char above 0xFF does not fit in one byte.
            Assert.Throws<ArgumentOutOfRangeException>(() => ms.WriteByte('\u0100'));
            ms.Position = 0;
            Assert.Equal((1, (ushort)0x0102, -2L, 3UL, 1f), (ms.ReadInteger(), ms.ReadUShort(true), ms.ReadLong(true), ms.ReadULong(), ms.ReadFloat(true)));
            // Only two bytes remain, so the third position of the 3-byte result is 0.
            Assert.Equal(new byte[] { 0x41, 9, 0 }, ms.ReadBytes(3));
            ms.Position = 4;
            // From position 4, 24 of the 28 bytes remain.
            Assert.Equal(24, ms.ReadToEnd().Length);
            Stream trickle = new Trickle(Enumerable.Repeat((byte)1, 26).ToArray());
            // Each reader loops over the one-byte reads until it has 4 or 8 bytes; 4 + 4 + 8 + 8 =
            // 24 leaves 2 of the 26 bytes.
            Assert.Equal((0x01010101, 0x01010101u, 0x0101010101010101L, 0x0101010101010101UL), (trickle.ReadInteger(), trickle.ReadUInteger(), trickle.ReadLong(), trickle.ReadULong()));
            Assert.Equal(new byte[] { 1, 1 }, trickle.ReadBytes(2));

            // null stays null even when the target is a value type.
            Assert.Null(Cast.To(null, typeof(int)));
            object o = new object();
            Assert.Same(o, Cast.To(o, typeof(object)));
            // The decimal 2.7 becomes 2.
            Assert.Equal(2, Cast.To<int>(2.7m));
            // A mapped IPv6 converts to the IPv4 IPAddress.
            Assert.Equal(IPAddress.Loopback, Cast.To<IPAddress>(IPv6.Parse("127.0.0.1")));
            Assert.Equal(new DateTime(2020, 1, 2), Cast.To<DateTime>(new Date(2020, 1, 2)));
            // Nested arrays are converted level by level.
            Assert.Equal(new[] { new[] { 1 } }, Cast.To<int[][]>(new object[] { new object[] { "1" } }));
            // An int is not converted to an enum.
            Assert.Throws<NotSupportedException>(() => Cast.To(3, typeof(DayOfWeek)));
            Assert.Throws<FormatException>(() => Cast.To<int>("x"));
            // 29 February 2023 does not exist, so building the Date throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => { DateTime d = new Date(2023, 2, 29); });
            // Converting a DateTime to Date drops the time of day.
            Assert.Equal(new DateTime(2020, 5, 6), (DateTime)(Date)new DateTime(2020, 5, 6, 7, 8, 9));
        }

        [Fact]
        public void PromiseSettlesOnce()
        {
            Promise<int> settled = 7;
            int seen = 0;
            bool fin = false;
            // The callbacks on an already-settled promise have run by the time the next line
            // checks.
            settled.Then(v => seen = v).Finally(() => fin = true);
            Assert.Equal((7, true), (seen, fin));
            // A settled promise cannot be resolved again, and a resolved one has no Reason.
            Assert.Throws<InvalidOperationException>(() => settled.Resolve(8));
            Assert.Throws<InvalidOperationException>(() => settled.Reason);

            Promise<int> failed = new Promise<int>((res, rej) => rej("bad"));
            object reason = null;
            failed.Then(v => { }, e => reason = e);
            Assert.True(SpinWait.SpinUntil(() => reason != null, 5000));
            Assert.Equal(("bad", PromiseState.REJECTED), ((string)reason, failed.State));
            Assert.Throws<InvalidOperationException>(() => failed.Value);
            // All takes the first rejection's reason.
            Assert.Equal("bad", Promise<int>.All(new[] { settled, failed }).Reason);
            // A Then callback that rejects yields a rejected promise.
            Assert.Equal("bad", settled.Then<int>((v, res, rej) => rej("bad")).Reason);
            Promise<int> thrown = new Promise<int>((res, rej) => throw new InvalidOperationException("boom"));
            Assert.True(SpinWait.SpinUntil(() => thrown.State != PromiseState.PENDING, 5000));
            // An exception thrown in the executor becomes the Reason.
            Assert.IsType<InvalidOperationException>(thrown.Reason);
            Assert.IsType<InvalidOperationException>(settled.Then<int>((v, res, rej) => throw new InvalidOperationException("boom")).Reason);

            Promise<int> never = new Promise<int>((res, rej) => { });
            // Race settles with the first promise already settled; "never" stays pending.
            Assert.Equal(7, Promise<int>.Race(new[] { never, settled }).Value);
            Promise<int> racing = Promise<int>.Race(new[] { never });
            Promise<int> finished = racing.Finally(() => fin = false);
            // A Race over a pending promise can be resolved directly; the Finally promise then
            // carries 5, and its callback has run.
            racing.Resolve(5);
            Assert.Equal((5, false), (finished.Value, fin));

            Promise<int> first = new Promise<int>((res, rej) => { }), second = new Promise<int>((res, rej) => { });
            Promise<int[]> both = Promise<int>.All(new[] { first, second });
            first.Reject("one");
            second.Reject("two");
            // All keeps the first rejection, "one"; the later "two" is ignored.
            Assert.Equal("one", both.Reason);

            Promise<string> fast = new Promise<string>((res, rej) => { }), slow = new Promise<string>((res, rej) => { }), late = new Promise<string>((res, rej) => { });
            Promise<string> race = Promise<string>.Race(new[] { fast, slow, late });
            fast.Resolve("fast");
            slow.Resolve("slow");
            late.Reject("late");
            // Race keeps the first value; the later resolution and rejection change nothing.
            Assert.Equal((PromiseState.RESOLVED, "fast"), (race.State, race.Value));
        }

        [Fact]
        public void RpcDispatch()
        {
            // The filter receives container, module and method. Returning false for Add blocks it,
            // so that call's Result is null.
            RPCContainer rpc = new RPCContainer((c, m, method) => method.Name != "Add");
            // Registered without a name, the module is found under its type name "Calculator".
            rpc.Add(new Calculator());
            RPCResult Call(string method, params object[] args) => rpc.Invoke(new RPCCall { ModuleName = "Calculator", MethodName = method, Parameters = args });
            Assert.Null(Call("Add", 1, 2).Result);
            // object[] is converted to string[].
            Assert.Equal("a+b", Call("Join", new object[] { new object[] { "a", "b" } }).Result);
            Guid g = Guid.NewGuid();
            // The Guid parameter is read from its string.
            Assert.Equal(g, Call("Echo", g.ToString()).Result);
            // An int[] with a null second argument gives 2 + 0 = 2.
            Assert.Equal(2, Call("Count", new[] { 4, 5 }, null).Result);
            Assert.Equal(7, Call("Secret").Result);
            // A method that cannot be found is reported in the result's Exception rather than
            // thrown.
            Assert.IsType<KeyNotFoundException>(Call("Hidden").Exception);
            RPCResult failed = Call("Fail");
            // A failure inside the method is wrapped, with the original as InnerException, and
            // ErrorText includes its message.
            Assert.IsType<InvalidOperationException>(failed.Exception.InnerException);
            Assert.Contains("no", failed.ErrorText);
            // A second module under the same name is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => rpc.Add(new Calculator()));
            // An unknown module throws directly instead of returning a result.
            Assert.Throws<KeyNotFoundException>(() => rpc.Invoke(new RPCCall { ModuleName = "none", MethodName = "Add" }));
            rpc.Remove("Calculator");
            // After Remove, the module's calls throw.
            Assert.Throws<KeyNotFoundException>(() => Call("Join"));
        }
    }
}
