// Stand-in for Microsoft.WindowsMobile.Telephony.Phone: this machine has no phone radio, so the
// call is reported instead of dialled.
using System;

namespace Microsoft.WindowsMobile.Telephony
{
	public class Phone
	{
		public void Talk(string phoneNumber)
		{
			Console.Error.WriteLine("Phone: Talk " + phoneNumber);
		}
	}
}
