using System.Security.Cryptography;
using System.Text;

namespace Stash.Core;

/// <summary>Content identity for deduplication. Anything stronger than we need – two copies of
/// the same thing must hash the same forever, across restarts and versions.</summary>
public static class Hashing
{
	static string Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

	/// <summary>
	/// The prefix keeps text, file-list and image hashes apart even when the hashed bytes are
	/// identical.
	/// </summary>
	public static string OfText(string text) => "t:" + Hex(Encoding.UTF8.GetBytes(text));

	/// <summary>
	/// Lowercased, so paths differing only in case match, but order still counts.
	/// </summary>
	public static string OfFiles(string[] files) =>
		"f:" + Hex(Encoding.UTF8.GetBytes(string.Join('\n', files).ToLowerInvariant()));

	/// <summary>Measured over the decoded pixels, never the encoded bytes: the same screenshot can
	/// reach the clipboard in several encodings and must still land on one row every time.</summary>
	public static string OfPixels(int w, int h, byte[] pixels) =>
		$"i:{w}x{h}:" + Hex(pixels);
}
