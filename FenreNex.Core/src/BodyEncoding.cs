/*
 * Lists the body encodings (none, MIME and Base64), stored as unsigned integers.
 */
namespace FenreNex.Core
{
	internal enum BodyEncoding : uint
	{
		deNone,
		deMime,
		deBase64
	}
}
