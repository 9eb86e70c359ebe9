/*
 * Key-not-found exception for a uid that marks null and empty uids in its message and keeps the
 * raw value.
 */
using System.Collections.Generic;

namespace Princess.Utils
{
	public class InvalidUidException : KeyNotFoundException
	{
		public InvalidUidException(string uid) :
			base(string.Format("Invalid uid: {0}", uid == null ? "NULL" : (uid == string.Empty ? "EMPTYSTRING" : uid)))
		{
			this.uid = uid;
		}

		public string uid { get; private set; }
	}
}
