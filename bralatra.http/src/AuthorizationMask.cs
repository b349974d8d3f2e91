/*
 * Bit flags for access rights, each a distinct bit so they can be combined with bitwise OR.
 */
namespace bralatra.http
{
	public static class AuthorizationMask
	{                       // 0x0123456789ABCDEF
		public static readonly long A_ACCESS = 0x0000000000000001;  // can access web site at all
		public static readonly long A_READ = 0x0000000000000002;
		public static readonly long A_WRITE = 0x0000000000000004;
		public static readonly long A_EXEC = 0x0000000000000008;
		/// <summary>
		/// All 64 bits are set, so this value contains every flag.
		/// </summary>
		public static readonly long A_SUPER = -1;
	}
}
