/*
 * Base for user sources: subclasses list users and authenticate requests, and lookup by name scans
 * that list by default.
 */
using System;
using System.Collections.Generic;

namespace bralatra.http
{
	public abstract class AuthenticationProvider
	{
		public abstract IEnumerable<HttpUser> EnumerateUsers();
		/// <summary>
		/// Does a case-sensitive linear match and throws KeyNotFoundException when no user matches.
		/// </summary>
		public virtual HttpUser GetHttpUser(string authenticationName)
		{
			foreach (HttpUser test in EnumerateUsers())
			{
				if (test.AuthenticationName.Equals(authenticationName))
					return test;
			}
			throw new KeyNotFoundException();
		}
		public abstract HttpUser Authenticate(HttpRequest httpRequest);
	}
}
