/*
 * Represents a request's user. The default constructor makes an anonymous user with an empty name
 * and a zero rights mask.
 */
using System.Security.Principal;
using System.Security.Claims;

namespace bralatra.http
{
	public class HttpUser
	{
		public string AuthenticationName { get; private set; }
		public virtual string DisplayName { get; private set; }

		public long AccessRightsMask { get; private set; }
	
		public HttpUser()
		{
			AuthenticationName = "";
			DisplayName = "Anonymous";
			AccessRightsMask = 0;

		}

	}
}
