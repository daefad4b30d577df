/*
 * Checks the plug-in's reactions to calls from the host: the link command registered at start,
 * application updates, the options entry, periodic work, the busy flag and disposal.
 */
using System.Linq;
using Curse.Radium;
using Curse.Radium.Plugins;
using Curse.Radium.Voice.Audio;
using CurseClient.Plugins.NorsaRex;
using Xunit;

namespace VoicePluginTests
{
	public class HostCallTests : HostTest
	{
		[Fact]
		public void Link_ShowsTheWindowAndTriesToJoinTheLinkedCall()
		{
			Start();

			// Run returns true for the link command, and its argument is passed on as the first
			// argument of the join raise.
			Assert.True(CommandProcessor.Run("330", "https://voice.test/join/1"));

			Assert.Equal(new[] { "Window.RaiseShowWindow", "Voice.RaiseTryJoinCall" }, Raises.Select(r => r.Name));
			Assert.Equal("https://voice.test/join/1", Raises[1].Arguments[0]);
		}

		[Fact]
		public void ApplicationUpdate_LeavesTheCallAndWarnsOnlyWhenConnected()
		{
			Start();
			// With no call up, an update logs no warning; after Connect, it logs one warning and
			// hangs up.
			PluginManager.Instance.NotifyApplicationUpdate();
			Assert.Empty(Warnings);
			Connect(1, "Ann");
			Clear();

			PluginManager.Instance.NotifyApplicationUpdate();

			Assert.Equal(new[] { "412" }, Warnings);
			Assert.False(Voice.IsConnected);
			Assert.Equal(new[] { "1156" }, Names);
		}

		[Fact]
		public void ShowOptions_OpensTheVoiceSettingsEntry()
		{
			Start();

			VoicePlugin.ShowOptions();

			Assert.Equal(new[] { "Settings_Voice" }, Settings);
		}

		[Fact]
		public void PeriodicTasksBusyAndDispose_ReachTheVoiceAndAudioManagers()
		{
			// IsBusy follows the connection: false before Connect, true after it, and false again
			// once Dispose has run.
			VoicePlugin plugin = Start();
			Assert.False(plugin.IsBusy);
			Connect(1, "Ann");
			Assert.True(plugin.IsBusy);

			plugin.DoPeriodicTasks();
			plugin.Dispose();

			Assert.Equal(1, Voice.PeriodicTaskRuns);
			Assert.False(plugin.IsBusy);
			Assert.True(AudioManager.Instance.IsDisposed);
		}
	}
}
