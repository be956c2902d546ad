/*
 * Holds the shared storage root and the null storage node, both supplied by Initialize, and reads
 * or writes the value at "/user/zzid" through Zzid. Initialize must run before Zzid is used, since
 * Zzid calls through Root.
 */
namespace ValsaVio.Client
{
	public class GlobalStore
	{
	
		static IStorageNode _root;
		static IStorageNode _nullValue;

		public  static IStorageNode Root
		{
			get
			{
				return _root;
			}
		}
		public static IStorageNode NullStorageNode
		{
			get
			{
				return _nullValue;
			}
		}

		public static void Initialize(IStorageNode root, IStorageNode nullValue)
		{
			_root = root;
			_nullValue = nullValue;
		}

		public static string Zzid
		{
			get
			{
				IStorageNode node = Root.createNode("/user/zzid");						
				// A value that is not a string reads as null.
				return node.value as string;
			}
			set
			{
				IStorageNode node = Root.createNode("/user/zzid");
				node.value = value;
			}
		}

		public static string ClientVersion
		{
			get
			{
				return "WindowsMobile/2";
			}
		}
	
	}

}
