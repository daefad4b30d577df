/*
 * Feeds overlay client connections and named commands into the service. It checks the answers on
 * the overlay event list, per-client string events, raises, the clipboard, audio levels and logs.
 * Each command is named by a numeric string and carries an optional text argument. The client ID
 * sent with it comes back on answers meant only for the asker.
 */
using System.Globalization;
using System.Linq;
using Curse.Radium.Overlay.Networking;
using Curse.Radium.Utilities;
using Curse.Radium.Voice;
using Curse.Radium.Voice.Audio;
using CurseClient.Plugins.NorsaRex;
using Xunit;

namespace VoicePluginTests
{
	public class OverlayCommandTests : HostTest
	{
		[Fact]
		public void ClientConnect_SendsTheInviteUrlToThatClientOrToAll()
		{
			Start();
			Service.Connect(new OverlayClient(3));
			// Client 3 connected before any invite URL existed, so it receives an empty string.
			Voice.SetInviteUrl("https://voice.test/i/1", null);

			Service.Connect(new OverlayClient(4));
			// Setting the URL and connecting a null client are each expected to broadcast one
			// overlay event with client ID 0.
			Service.Connect(null);

			Assert.Equal(new[] { (3, "1098", ""), (4, "1098", "https://voice.test/i/1") }, ClientEvents);
			Assert.Equal(new[] { ("1098", (object)"https://voice.test/i/1", 0), ("1098", "https://voice.test/i/1", 0) }, Overlay.Select(e => (e.Name, e.Data, e.ClientID)));
		}

		[Fact]
		public void ConnectionQuery_AnswersTheAskingClient()
		{
			Start();
			Service.ReceiveCommand(3, "1412", null);
			// Before connecting, the query answers client 3 with a single event; once connected,
			// it answers client 4 with two.
			Assert.Equal(("1156", 3), (Overlay.Single().Name, Overlay.Single().ClientID));
			Connect(1, "Ann");
			Clear();

			Service.ReceiveCommand(4, "1412", null);

			Assert.Equal(new[] { ("1206", 4), ("1304", 4) }, Overlay.Select(e => (e.Name, e.ClientID)));
		}

		[Fact]
		public void PlaybackToggle_TakesTheMicAlongAndUnMuteSoundOnlyUnmutes()
		{
			Start();
			VoiceUser ann = Connect(1, "Ann");

			// The playback toggle mutes playback and the current user's mic together.
			Service.ReceiveCommand(3, "1460", null);
			Assert.True(Voice.PlaybackMuted && ann.IsMuted);
			VoicePlugin.UnMuteSound();
			// The second UnMuteSound raises nothing, so the toggle raises are true, false and then
			// the true from the toggle below.
			VoicePlugin.UnMuteSound();
			Assert.False(Voice.PlaybackMuted || ann.IsMuted);
			Voice.Hangup(false);
			// Toggling while disconnected still mutes playback.
			VoicePlugin.ToggleMuteSound();

			Assert.True(Voice.PlaybackMuted);
			Assert.Equal(new object[] { true, false, true }, Raises.Where(r => r.Name == "Voice.RaiseToggleMuteSound").Select(r => r.Arguments[0]));
			Assert.Equal(new[] { "1250", "3922" }, Names.Where(n => n == "1250" || n == "3922"));
		}

		[Fact]
		public void AdHocSession_StartsFromANumberAndIsWarnedOtherwise()
		{
			Start();

			Service.ReceiveCommand(3, "1514", "12");
			// A numeric argument raises once with the parsed int 12, while "abc" raises nothing
			// and logs two warnings.
			Service.ReceiveCommand(3, "1514", "abc");

			Assert.Equal(new object[] { 12 }, Assert.Single(Raises).Arguments);
			Assert.Equal(new[] { "2452", "306215143112abc" }, Warnings);
		}

		[Fact]
		public void Join_FromTheClipboardAUrlOrTheLastUrlAndLeave()
		{
			Start();
			Voice.SetInviteUrl("https://voice.test/last", null);
			ClipboardUtility.Text = "no url here";
			// With clipboard text that holds no URL, nothing is joined; once the clipboard holds a
			// URL, the same command joins it and sends it to the overlay once.
			Service.ReceiveCommand(3, "1566", null);
			ClipboardUtility.Text = "https://voice.test/clip";

			Service.ReceiveCommand(3, "1566", null);
			Service.ReceiveCommand(3, "1620", "https://voice.test/typed");
			// Takes no argument and joins the invite URL set at the start.
			Service.ReceiveCommand(3, "1668", null);
			Connect(1, "Ann");
			// Leaves the call opened by Connect.
			Service.ReceiveCommand(3, "1724", null);

			Assert.Equal(new[] { "https://voice.test/clip", "https://voice.test/typed", "https://voice.test/last" }, Raises.Select(r => r.Arguments[0]));
			Assert.Single(Overlay, e => e.Name == "2536" && (string)e.Data == "https://voice.test/clip");
			Assert.False(Voice.IsConnected);
		}

		[Fact]
		public void CopyInviteUrl_CopiesAndTellsTheOverlayOnlyWhenThereIsOne()
		{
			Start();
			// With no invite URL, copying sends nothing.
			Service.ReceiveCommand(3, "1824", null);
			Assert.Empty(Overlay);
			Voice.SetInviteUrl("https://voice.test/i/1", false);

			Service.ReceiveCommand(3, "1824", null);

			Assert.Equal("https://voice.test/i/1", ClipboardUtility.Text);
			Assert.Equal(("2854", (object)true), (Overlay.Single().Name, Overlay.Single().Data));
		}

		[Fact]
		public void Levels_GetAnswersTheAskingClientAndSetParsesInvariantly()
		{
			CultureInfo culture = CultureInfo.CurrentCulture;
			CultureInfo commaCulture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
			commaCulture.NumberFormat.NumberDecimalSeparator = ",";
			commaCulture.NumberFormat.NumberGroupSeparator = ".";
			// With a comma as the current decimal separator, "0.75" and "0.25" still apply, while
			// each "0,5" is warned and leaves the levels unchanged.
			CultureInfo.CurrentCulture = commaCulture;
			try
			{
				Start();
				AudioManager.Instance.RecordingVolumeLevel = 0.4f;
				AudioManager.Instance.PlaybackVolumeLevel = 0.6f;

				// The get commands answer the asking client 3 with the current float levels.
				Service.ReceiveCommand(3, "1876", null);
				Service.ReceiveCommand(3, "1972", null);
				Service.ReceiveCommand(3, "1924", "0.75");
				Service.ReceiveCommand(3, "2024", "0.25");
				Service.ReceiveCommand(3, "1924", "0,5");
				Service.ReceiveCommand(3, "2024", "0,5");

				Assert.Equal(new[] { ("2912", (object)0.4f, 3), ("3016", 0.6f, 3) }, Overlay.Select(e => (e.Name, e.Data, e.ClientID)));
				Assert.Equal((0.75f, 0.25f), (AudioManager.Instance.RecordingVolumeLevel, AudioManager.Instance.PlaybackVolumeLevel));
				Assert.Equal(new[] { ("Voice.RaiseInputDeviceVolumeUpdated", (object)0.75f), ("Voice.RaiseOutputDeviceVolumeUpdated", 0.25f) }, Raises.Select(r => (r.Name, r.Arguments[0])));
				Assert.Equal(new[] { "2954", "3062192431120,5", "2954", "3062202431120,5" }, Warnings);
			}
			finally
			{
				// Restores the culture even when an assertion fails, so later tests on this thread
				// keep the original one.
				CultureInfo.CurrentCulture = culture;
			}
		}

		[Fact]
		public void Invitations_AreAnsweredKnownNamesAcceptedAndUnknownNamesWarned()
		{
			Start();

			Service.ReceiveCommand(3, "2076", "invitation-1");
			// The two invitation commands log accepted and declined at info level, in that order.
			Service.ReceiveCommand(3, "2144", "invitation-2");
			// None of these argument-less commands adds a warning or an info log.
			foreach (string name in new[] { "1774", "2214", "2252", "2286", "2328", "2364", "2402" })
			{
				Service.ReceiveCommand(3, name, null);
			}
			// An unknown command name logs one warning.
			Service.ReceiveCommand(3, "9999", "x");

			Assert.Equal(new[] { "Voice invitation accepted", "Voice invitation declined" }, Logs.Where(l => l.Level == "Info").Select(l => l.Message));
			Assert.Equal(new[] { "306299993112x" }, Warnings);
		}
	}
}
