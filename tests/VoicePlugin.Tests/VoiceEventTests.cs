/*
 * Drives the voice manager directly through connection, user list changes, talking, join status,
 * threshold reports, mute requests and hang-up. It checks the overlay events each step produces.
 * Threshold events also depend on the active keybinds, which Bind adds to the input manager.
 */
using Curse.Radium.Desktop;
using Curse.Radium.Desktop.Models.Keybind;
using Curse.Radium.Voice;
using NorsaRex.Contracts;
using Xunit;

namespace VoicePluginTests
{
	public class VoiceEventTests : HostTest
	{
		private static void Bind(int keybindId, params string[] inputs)
		{
			// Builds a keybind with one input per string; with no strings, the keybind exists but
			// has no binding.
			LagunaKeybind keybind = new LagunaKeybind { KeybindID = keybindId };
			foreach (string input in inputs)
			{
				keybind.Binding.Add(new LagunaInputEventConfig { NativeInputString = input });
			}
			InputManager.Instance.ActiveKeybinds.Add(keybind);
		}

		[Fact]
		public void VoiceEvents_ReachTheOverlay()
		{
			Start();
			Bind(1, "F5");
			Voice.PlaybackMuted = true;

			VoiceUser ann = Connect(1, "Ann");
			VoiceUser bob = new VoiceUser { ID = 2, DisplayName = "Bob" };
			Voice.Users.Add(bob);
			bob.IsTalking = true;
			Voice.RemoveUser(2);
			Voice.ReportJoinStatus(VoiceManagerStatus.Joined);
			Voice.ReportThreshold(true);
			Voice.RequestMuteUser(ann, false);
			Voice.RequestMuteSpeaker();
			Voice.Hangup(false);

			Assert.Equal(new[] { "1206", "1250", "1304", "3922", "4334", "4032", "4292", "1360", "1030", "4032", "4032", "1250", "1156" }, Names);
			// The join status event carries the enum name, and the threshold event carries keybind
			// 1's native input string.
			Assert.Equal(("Joined", "F5"), (Overlay[7].Data, Overlay[8].Data));
			Assert.True(ann.IsMuted);
			Assert.True(Voice.PlaybackMuted);
		}

		[Fact]
		public void Connect_AfterAnUnexpectedDropKeepsSoundMuted()
		{
			Start();
			Connect(1, "Ann");
			// After this Hangup(true), the reconnect keeps playback muted and sends only the three
			// connect events.
			Voice.Hangup(true);
			Voice.PlaybackMuted = true;
			Clear();

			Connect(1, "Ann");

			Assert.True(Voice.PlaybackMuted);
			Assert.Equal(new[] { "1206", "1250", "1304" }, Names);
		}

		[Fact]
		public void UserList_ResetSendsTheListReplaceSendsLeaveThenJoinAndNothingWhenDisconnectedOrEmpty()
		{
			Start();
			Voice.Users.Add(new VoiceUser { ID = 9 });
			Connect(1, "Ann");
			Clear();

			// Reset sends one list event holding both users, and assigning at index 1 sends a
			// leave for ID 2 and then a join for ID 3; Clear sends nothing.
			Voice.Users.Reset(new[] { Voice.CurrentUser, new VoiceUser { ID = 2 } });
			Voice.Users[1] = new VoiceUser { ID = 3 };
			Voice.Users.Clear();

			Assert.Equal(new[] { "1304", "4292", "4334" }, Names);
			Assert.Equal(2, ((VoiceUserEventData[])Overlay[0].Data).Length);
			Assert.Equal((2, 3), (((VoiceUserEventData)Overlay[1].Data).Id, ((VoiceUserEventData)Overlay[2].Data).Id));
		}

		[Fact]
		public void Threshold_SendsNothingWithoutKeybindOneOrItsBindingOrWhenNotReached()
		{
			Start();
			Bind(2, "F6");
			Voice.ReportThreshold(true);
			Bind(1);
			Voice.ReportThreshold(true);
			// Index 1 is keybind 1, because keybind 2 was added first; keybind 2 alone, keybind 1
			// without a binding, and a false report each send nothing.
			InputManager.Instance.ActiveKeybinds[1].Binding.Add(new LagunaInputEventConfig { NativeInputString = "F5" });

			Voice.ReportThreshold(false);

			Assert.Empty(Overlay);
		}
	}
}
