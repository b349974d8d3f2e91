/*
 * Keeps a two-way map between objects and the identities a supplied function computes for them, so
 * an object can be found by id and re-keyed when its id changes. Update registers an object or
 * refreshes its id, and the two Remove methods drop a pair from either side so both maps stay in
 * step.
 */
using System;
using System.Collections.Generic;

namespace bralatra.collections
{
	public class ObjectIdentityCache
	{
		Func<object,object> IdGetter;

		Dictionary<object,object> objectsByIdentity = new Dictionary<object, object> ();
		Dictionary<object,object> identitiesByObject = new Dictionary<object, object> ();



		public ObjectIdentityCache (Func<object,object> idGetter)
		{
			if (idGetter == null)
				throw new ArgumentNullException ("idGetter");
			
			IdGetter = idGetter;
		}

		public object this[object identity] {
			get {
				return objectsByIdentity [identity];
			}
		}

		public void Update(object o)
		{
			object currentId;

			// For a known object currentId ends up holding the instance stored under its id.
			if ((identitiesByObject.TryGetValue (o, out currentId)) && objectsByIdentity.TryGetValue (currentId, out currentId) && (Object.Equals (o, currentId) == false))
				throw new ArgumentException ("another instance already known with this identity", "o");

			// Here currentId is the stored instance for a known object and null otherwise; e.g. if
			// that instance's id went from 5 to 7, key 5 is replaced by key 7.
			if (currentId != null) {
				object storedId = identitiesByObject [currentId];
				object id = IdGetter (currentId);
				if (Object.Equals (storedId, id) == false) {
					objectsByIdentity.Remove (storedId);
					objectsByIdentity.Add (id, currentId);
					identitiesByObject [currentId] = id;
				}
			} else {
				// Dictionary.Add throws if another object already holds this id.
				object id = IdGetter (o);
				objectsByIdentity.Add (id, o);
				identitiesByObject.Add (o, id);
			}
		}

		public void RemoveObject(object o)
		{
			object identity;
			if (identitiesByObject.TryGetValue(o,out identity)) 
			{
				identitiesByObject.Remove (o);
				objectsByIdentity.Remove (identity);
			}
		}

		public void RemoveIdentity(object objectIdentity)
		{
			object o;
			if (objectsByIdentity.TryGetValue(objectIdentity,out o)) 
			{
				objectsByIdentity.Remove (objectIdentity);
				identitiesByObject.Remove (o);
			}
		}
	}
}
