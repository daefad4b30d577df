/*
 * Sends per-user commands, addressed by user ID with an optional text argument, and checks muting,
 * volume, info logs and warnings. "0.5" sets the volume, while "0,5" is warned and leaves it at 1.
 */
using System.Linq;
using Curse.Radium.Voice;
using Xunit;

namespace VoicePluginTests
{
	public class UserCommandTests : HostTest
	{
		[Fact]
		public void UserCommands_MuteSelfOrAnotherUserAndSetTheVolume()
		{
			Start();
			VoiceUser ann = Connect(1, "Ann");
			VoiceUser bob = new VoiceUser { ID = 2, DisplayName = "Bob" };
			Voice.Users.Add(bob);

			// The same mute command applies to the current user, ID 1, and to another listed user,
			// ID 2.
			Service.ReceiveUserCommand(3, "3246", 1, null);
			Service.ReceiveUserCommand(3, "3246", 2, null);
			Service.ReceiveUserCommand(3, "3288", 2, "0.5");

			Assert.True(ann.IsMuted && bob.IsMuted);
			Assert.Equal(0.5f, bob.Volume);
			Assert.Equal(new[] { "3340", "3402" }, Logs.Where(l => l.Level == "Info").Select(l => l.Message));
			// The last raise carries the user object whose volume changed.
			Assert.Same(bob, Raises.Last().Arguments[0]);
			Assert.Empty(Warnings);
		}

		[Fact]
		public void UserCommands_AreWarnedWhenNotConnectedForUnknownUsersAndForBadInput()
		{
			Start();
			// Before any connection, the command only logs a warning.
			Service.ReceiveUserCommand(3, "3246", 1, null);
			VoiceUser ann = Connect(1, "Ann");

			// ID 99 is not in the user list.
			Service.ReceiveUserCommand(3, "3246", 99, null);
			Service.ReceiveUserCommand(3, "3288", 1, "0,5");
			Service.ReceiveUserCommand(3, "9999", 1, "x");

			Assert.Equal(new[] { "3180", "321099", "2954", "3464328831121" + "31120,5", "3464999931121" + "3112x" }, Warnings);
			Assert.False(ann.IsMuted);
			Assert.Equal(1f, ann.Volume);
		}
	}
}
