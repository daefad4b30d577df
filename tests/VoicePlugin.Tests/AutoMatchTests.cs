/*
 * Drives auto-match messages from an overlay client through the service. It checks how each user
 * answer changes the voice manager and the session registry, which is looked up by hash with 0 as
 * the second argument.
 */
using Curse.Radium.Overlay.GameCommands;
using Curse.Radium.Overlay.Networking;
using Curse.Radium.Voice;
using Xunit;

namespace VoicePluginTests
{
	public class AutoMatchTests : HostTest
	{
		[Fact]
		public void OverlayAutoMatch_IsProcessedAndTheAnswerJoinsCreatesOrCancels()
		{
			Start();

			Service.ReceiveAutoMatch(3, new AutoMatchArgs { Hash = 555, GameID = 9, PlayerCount = 2 });
			Automatch session = Automatch.Lookup(555, 0);
			// The session keeps the reporting client's ID, 3, and the answers below come from that
			// same client.
			Assert.Equal((9, 2, GameStates.Matched, 3), (session.GameID, session.PlayerCount, session.State, session.ClientID));
			Service.ReceiveAutoMatchUserResponse(3, 555, AutoMatchResponseChoice.Accept);
			Assert.Equal((true, 555L), (Voice.IsAutoMatchForGame(9), Voice.AutoMatchSessionID));

			Service.ReceiveAutoMatch(3, new AutoMatchArgs { Hash = 777, GameID = 10 });
			Service.ReceiveAutoMatchUserResponse(3, 777, AutoMatchResponseChoice.Create);
			Assert.True(Voice.IsAutoMatchForGame(10));
			Automatch created = Automatch.Lookup(777, 0);
			// Cancelling after Create is expected to replace the registry entry for hash 777, so
			// the lookup returns a different object than the one captured after creation.
			Service.ReceiveAutoMatchUserResponse(3, 777, AutoMatchResponseChoice.Cancel);
			Assert.NotSame(created, Automatch.Lookup(777, 0));
		}

		[Fact]
		public void AutoMatchDecline_ChangesNothing()
		{
			Start();
			Service.ReceiveAutoMatch(3, new AutoMatchArgs { Hash = 555, GameID = 9, PlayerCount = 2 });
			Automatch session = Automatch.Lookup(555, 0);
			// Records are cleared after setup, so the empty-log assertion covers only the Decline
			// answer.
			Clear();

			Service.ReceiveAutoMatchUserResponse(3, 555, AutoMatchResponseChoice.Decline);

			Assert.False(Voice.IsConnected);
			Assert.Same(session, Automatch.Lookup(555, 0));
			Assert.Empty(Logs);
		}
	}
}
