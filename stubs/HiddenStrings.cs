/*
 * Stand-in for the host's hidden-string table. The plug-in reads every text through
 * mmrHv9810(key). This stand-in decodes nothing: it hands the key back as text, so
 * mmrHv9810(1412) is "1412".
 */
using System.Globalization;

namespace eXGTslohqH2AHDGWLn
{
	public static class D0rdBR3VMUbr42XTvK
	{
		public static string mmrHv9810(int key)
		{
			return key.ToString(CultureInfo.InvariantCulture);
		}
	}
}
