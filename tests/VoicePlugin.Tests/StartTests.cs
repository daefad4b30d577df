using System.Linq;
using Curse.Radium.Overlay.GameCommands;
using Curse.Radium.Overlay.Hooking;
using Curse.Radium.Voice.Audio;
using CurseClient.Plugins.NorsaRex;
using Xunit;

namespace VoicePluginTests
{
	public class StartTests : HostTest
	{
		[Fact]
		public void Start_RegistersTheLinkProtocolAndBothLinkCommands()
		{
			VoicePlugin plugin = Start(keepRecords: true);

			Assert.True(plugin.IsInitialized);
			Assert.True(plugin.IsLoaded);
			Assert.Equal(new[] { "230" }, Protocols);
			Assert.Equal(new[] { "316", "330" }, Commands);
		}
	}
}
