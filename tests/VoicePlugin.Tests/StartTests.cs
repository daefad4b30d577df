/*
 * Checks what Initialize and Load do at start, keeping the records they make. It covers link
 * registration, the voice activation level check, a game command received before start, and Load's
 * guard against attaching its handlers twice.
 */
using Curse.Radium.Overlay.GameCommands;
using Curse.Radium.Overlay.Hooking;
using Curse.Radium.Plugins;
using Curse.Radium.Voice.Audio;
using CurseClient.Plugins.NorsaRex;
using Xunit;

namespace VoicePluginTests
{
	public class StartTests : HostTest
	{
		[Fact]
		public void Start_RegistersLinksResetsALoudLevelAndProcessesQueuedGameCommands()
		{
			// The level and the game command are set before Start, so Start itself must read the
			// level and apply the earlier command.
			AudioManager.Instance.VoiceActivationLevel = 0.8f;
			Watch(7);
			Game(7, new GameCommand { GameState = GameStates.Playing });

			VoicePlugin plugin = Start(keepRecords: true);

			Assert.True(plugin.IsInitialized);
			Assert.True(plugin.IsLoaded);
			Assert.Equal(new[] { "230" }, Protocols);
			Assert.Equal(new[] { "316", "330" }, Commands);
			Assert.Contains(Logs, l => l.Message == "Settings reloaded");
			// 0.8 is replaced by 0.03 and the new level is raised with false; the next test shows
			// that 0.5 is kept and raises nothing.
			Assert.Equal(0.03f, AudioManager.Instance.VoiceActivationLevel);
			(string name, object[] arguments) = Assert.Single(Raises);
			Assert.Equal("Voice.RaiseVoiceActivationLevelUpdated", name);
			Assert.Equal(new object[] { 0.03f, false }, arguments);
			Assert.Equal(GameStates.Playing, ProcessManager.Instance.Watching[0].GameState);
			Connect(1, "Ann");
			Assert.Contains("1206", Names);
		}

		[Fact]
		public void Start_LeavesAStoredLevelOfHalfAsItIs()
		{
			AudioManager.Instance.VoiceActivationLevel = 0.5f;

			Start(keepRecords: true);

			Assert.Equal(0.5f, AudioManager.Instance.VoiceActivationLevel);
			Assert.Empty(Raises);
		}

		[Fact]
		public void Load_TwiceOrAfterAReloadAttachesTheHandlersOnce()
		{
			VoicePlugin plugin = Start();

			// Loading again while loaded attaches nothing new, so one mute request still leaves
			// playback muted.
			plugin.Load();
			Voice.RequestMuteSpeaker();
			Assert.True(Voice.PlaybackMuted);
			plugin.IsLoaded = false;
			// After IsLoaded is cleared, Load still ends with a single handler; with two handlers,
			// the request would toggle twice and leave playback muted.
			plugin.Load();
			Voice.RequestMuteSpeaker();

			Assert.False(Voice.PlaybackMuted);
		}
	}
}
