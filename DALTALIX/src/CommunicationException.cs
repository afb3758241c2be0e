/*
 * An exception whose message joins the method and reason: "Communication request failed : Send
 * failed with reason: timeout".
 */
using System;

namespace DALTALIX
{
	public class CommunicationException : ApplicationException
	{
		public CommunicationException(string methodName, string reason)
			: base(String.Format("Communication request failed : {0} failed with reason: {1}", methodName, reason))
		{
		}
	}
}
