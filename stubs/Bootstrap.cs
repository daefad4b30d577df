/*
 * Stand-in for the host's bootstrapper: the first call sets up the host once, which creates the
 * overlay service that the plug-in's Load attaches to. Later calls do nothing.
 */
using Curse.Radium.Overlay;
using Curse.Radium.Overlay.Networking;

namespace App.Bootstrap
{
	public static class AppBootstrapper
	{
		private static bool initialized;

		public static void Initialize()
		{
			if (initialized)
			{
				return;
			}
			initialized = true;
			OverlayManager.Instance.Service = new OverlayService();
		}
	}
}
