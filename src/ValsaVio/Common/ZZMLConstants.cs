/*
 * Holds three static ushort header values: an identifier, a version and a byte order.
 */
namespace ValsaVio.Common
{
	public class ZZMLConstants
	{	
		public static ushort ZZ_MAGIC_IDENTIFIER = (ushort) 0x7A 
					| ((ushort) 0x7A) << 8;

		public static ushort ZZ_VERSION = (ushort) 0x0100;

		public static ushort ZZ_BYTE_ORDER = 0x0000;
	}
}
