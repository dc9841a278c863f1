/*
 * Collects the COM identity strings. The ProgId and class GUID match the attributes on ComServer,
 * and the two interface GUIDs are applied to IFdtCommunication and IFdtCommunicationEvents.
 */
using System.Runtime.InteropServices;

namespace TCISupportCOMServer
{
	public static class Contract
	{
        public const string ProgId = "ELREVIA.ComTciSupport";

		public const string ServerClassGuid              = "4632B824-566B-4097-A0FD-A666607389C5";

		public const string ServerInterfaceGuid          = "039ECFC4-9CA8-44e6-944D-B37F288A34D8";
		public const string ServerInterfaceEventsGuid    = "036D1485-387B-11D4-86E1-00E0987270B9";

		public static string GetProgID()
		{
			return ProgId;
		}
    }
}
