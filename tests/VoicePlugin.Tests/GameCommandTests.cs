/*
 * Sends game commands for game IDs through the static receive path. It checks what reaches the
 * game behavior registry, the voice manager's current user, the watched process and the overlay
 * event list. Each test starts the plug-in and adds watched processes by game ID, and most clear
 * the records before the command under test so only its effects are asserted.
 */
using System.Linq;
using Curse.Hashing;
using Curse.Radium.Overlay;
using Curse.Radium.Overlay.GameCommands;
using Curse.Radium.Overlay.Hooking;
using Curse.Radium.Overlay.Networking;
using Curse.Radium.Voice;
using Xunit;

namespace VoicePluginTests
{
	public class GameCommandTests : HostTest
	{
		[Fact]
		public void GameReport_StoresThePlayerAndSendsOrderStateAndFrame()
		{
			Start();
			Watch(7);
			JoinAutoMatch(7, 5);
			Clear();
			PlayerData player = new PlayerData { DisplayName = "Ann#7", AvatarURL = "http://avatar.test/7.png" };
			GroupFrameData frame = new GroupFrameData { X = 1, Width = 200 };
			int[] order = { 2, 1 };

			Game(7, new GameCommand { Player = player, DisplayOrder = order, GameState = GameStates.Playing, GroupFrame = frame });

			Assert.Same(player, GameBehaviorManager.Instance[7].Player);
			Assert.Equal(("Ann#7", "http://avatar.test/7.png"), (Voice.CurrentUser.DisplayName, Voice.CurrentUser.AvatarUrl));
			Assert.Equal(GameStates.Playing, ProcessManager.Instance.Watching[0].GameState);
			// The overlay events for game 7 are expected in a fixed order: the display order
			// array, then the state as its enum name, then the frame object.
			Assert.Equal(new[] { ("528", (object)order), ("784", "Playing"), ("984", frame) }, Overlay.Where(e => e.GameID == 7).Select(e => (e.Name, e.Data)));
		}

		[Fact]
		public void GameReport_WithoutAWatchedProcessWarnsAndStopsAfterTheDisplayOrder()
		{
			Start();
			Watch(7);
			VoiceUser ann = Connect(1, "Ann");
			Clear();

			// Only game 7 is watched, so this command for game 8 is stored and its display order
			// sent. Then one warning is logged and the session, disconnect and frame parts have no
			// visible effect.
			Game(8, new GameCommand
			{
				Player = new PlayerData { DisplayName = "Ann#8" },
				DisplayOrder = new[] { 1 },
				GameState = GameStates.Playing,
				Automatch = new AutomatchData { SessionID = "abc" },
				ShouldDisconnect = true,
				GroupFrame = new GroupFrameData()
			});

			// The connected user keeps the name "Ann"; only the registry entry for game 8 takes
			// the new name.
			Assert.Equal("Ann", ann.DisplayName);
			Assert.Equal("Ann#8", GameBehaviorManager.Instance[8].Player.DisplayName);
			Assert.Equal(new[] { "528" }, Names);
			Assert.Equal(new[] { "578" }, Warnings);
			Assert.Equal(GameStates.Invalid, ProcessManager.Instance.Watching[0].GameState);
			Assert.True(Voice.IsConnected);
		}

		[Fact]
		public void GameAutoMatch_FillsTheSessionAndADisconnectRequestHangsUpAnotherSession()
		{
			Start();
			Watch(7);
			Game(7, new GameCommand { Player = new PlayerData { DisplayName = "Ann#7", AvatarURL = "http://avatar.test/7.png" } });

			Game(7, new GameCommand { GameState = GameStates.Matched, Automatch = new AutomatchData { SessionID = "abc", PlayerCount = 4 } });
			// Game commands name their session by string. The registry key is its MurmurHash2 hash
			// computed with the flag false, and the test answers with that same value.
			long hash = MurmurHash2.ComputeHash("abc", false);
			Automatch session = Automatch.Lookup(hash, 0);
			// Unlike the overlay-reported sessions, this one has client ID 0, and it takes its
			// name and avatar from the player reported earlier.
			Assert.Equal((7, 4, "Ann#7", "http://avatar.test/7.png", GameStates.Matched, 0), (session.GameID, session.PlayerCount, session.Name, session.Avatar, session.State, session.ClientID));
			Service.ReceiveAutoMatchUserResponse(1, hash, AutoMatchResponseChoice.Accept);
			Clear();

			// A disconnect naming session xyz, which is not the joined abc session, hangs up; the
			// three expected events are what that hang-up sends.
			Game(7, new GameCommand { ShouldDisconnect = true, Automatch = new AutomatchData { SessionID = "xyz" } });

			Assert.False(Voice.IsConnected);
			Assert.Null(Voice.InviteUrl);
			Assert.Equal(new[] { "1098", "928", "1156" }, Names);
		}

		[Fact]
		public void DisconnectRequest_KeepsTheSameSessionAndOtherGamesCallsAndHangsUpWithoutASession()
		{
			Start();
			Watch(7);
			Watch(8);
			JoinAutoMatch(7, MurmurHash2.ComputeHash("abc", false));

			// The same session ID as the joined one keeps the call, and game 8 is not the
			// auto-match game, so its disconnect is ignored too.
			Game(7, new GameCommand { ShouldDisconnect = true, Automatch = new AutomatchData { SessionID = "abc" } });
			Game(8, new GameCommand { ShouldDisconnect = true });
			Assert.True(Voice.IsAutoMatchForGame(7));

			// Without a session ID, a disconnect for the auto-match game hangs up.
			Game(7, new GameCommand { ShouldDisconnect = true });
			Assert.False(Voice.IsConnected);
		}
	}
}
