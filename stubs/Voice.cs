/*
 * Stand-in for the host's voice system: no audio and no voice server. VoiceManager keeps the call's
 * state, its users and the invite URL in memory and raises the voice events; the host-side methods
 * (Connect, RemoveUser, Report..., Request...) are what the voice server would cause. Automatch
 * keeps auto-match sessions by hash; AudioManager keeps the three levels.
 */
using System;
using System.Collections.Generic;
using Curse.Common;
using Curse.Common.Base;
using Curse.Logging;
using Curse.Radium.Collections;
using Curse.Radium.Overlay.GameCommands;
using Curse.Radium.Utilities;
using eXGTslohqH2AHDGWLn;

namespace Curse.Radium.Voice
{
	public enum VoiceManagerState
	{
		Disconnected,
		Connected,
		MuteUnexpectedDisconnect
	}

	public enum VoiceManagerStatus
	{
		Idle,
		Joining,
		Joined,
		Failed
	}

	public enum VoiceSessionType
	{
		None,
		Call,
		AutoMatch
	}

	public enum VoiceDisconnectReason
	{
		Left
	}

	public class VoiceStatusEventArgs : EventArgs
	{
		public VoiceStatusEventArgs(VoiceManagerStatus status)
		{
			Status = status;
		}

		public VoiceManagerStatus Status { get; }
	}

	public class UserDisconnectedEventArgs : EventArgs
	{
		public UserDisconnectedEventArgs(VoiceDisconnectReason reason)
		{
			Reason = reason;
		}

		public VoiceDisconnectReason Reason { get; }
	}

	public class VoiceUser : BaseClass
	{
		private int id;
		private string displayName;
		private string inGameName;
		private bool isMuted;
		private string avatarUrl;
		private string inGameRegion;
		private bool isTalking;
		private float volume = 1f;

		public int ID { get => id; set => Set(ref id, value); }

		public string DisplayName { get => displayName; set => Set(ref displayName, value); }

		public string InGameName { get => inGameName; set => Set(ref inGameName, value); }

		public bool IsMuted { get => isMuted; set => Set(ref isMuted, value); }

		public string AvatarUrl { get => avatarUrl; set => Set(ref avatarUrl, value); }

		public string InGameRegion { get => inGameRegion; set => Set(ref inGameRegion, value); }

		public bool IsTalking { get => isTalking; set => Set(ref isTalking, value); }

		public float Volume { get => volume; set => Set(ref volume, value); }
	}

	/// <summary>The connection to the voice server for one call.</summary>
	public class VoiceClient
	{
		private readonly VoiceManager manager;

		public VoiceClient(VoiceManager manager)
		{
			this.manager = manager;
		}

		/// <summary>Writes each value that is not null to the current user's profile.</summary>
		public void UpdateUser(string inGameName, string avatarUrl, string displayName, string inGameRegion)
		{
			VoiceUser user = manager.CurrentUser;
			user.InGameName = inGameName ?? user.InGameName;
			user.AvatarUrl = avatarUrl ?? user.AvatarUrl;
			user.DisplayName = displayName ?? user.DisplayName;
			user.InGameRegion = inGameRegion ?? user.InGameRegion;
		}
	}

	public class VoiceManager : BaseSingleton<VoiceManager>
	{
		public event EventHandler<VoiceStatusEventArgs> JoinSessionStatusUpdate;

		public event EventHandler<CEventArgs<VoiceManagerState>> Disconnected;

		public event EventHandler Connected;

		public event EventHandler OnMuteSpeaker;

		public event EventHandler<CEventArgs<VoiceUser, bool>> OnMuteUser;

		public event EventHandler<UserDisconnectedEventArgs> UserDisconnected;

		public event EventHandler<CEventArgs<bool>> OnUserThreshold;

		public VoiceManagerState State { get; private set; }

		public bool IsConnected => State == VoiceManagerState.Connected;

		public VoiceUser CurrentUser { get; private set; }

		public ObservableItemCollection<VoiceUser> Users { get; } = new ObservableItemCollection<VoiceUser>();

		public VoiceClient Client { get; private set; }

		public VoiceSessionType SessionType { get; private set; }

		public int GameID { get; private set; }

		public long AutoMatchSessionID { get; private set; }

		public bool PlaybackMuted { get; set; }

		public bool LastDisconnectWasUnexpected { get; private set; }

		public string InviteUrl { get; private set; }

		public int PeriodicTaskRuns { get; private set; }

		/// <summary>The stand-in has no voice engine to start.</summary>
		public void Initialize()
		{
		}

		/// <summary>The voice server connected this user to a call; any call before it ends first.</summary>
		public void Connect(VoiceUser currentUser, VoiceSessionType sessionType = VoiceSessionType.Call, int gameId = 0, long autoMatchSessionId = 0)
		{
			Hangup(false);
			CurrentUser = currentUser;
			SessionType = sessionType;
			GameID = gameId;
			AutoMatchSessionID = autoMatchSessionId;
			Client = new VoiceClient(this);
			Users.Reset(new[] { currentUser });
			State = VoiceManagerState.Connected;
			Connected?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>Ends the call in the given state; MuteUnexpectedDisconnect counts as unexpected.</summary>
		public void Leave(VoiceManagerState state)
		{
			EndCall(state, state == VoiceManagerState.MuteUnexpectedDisconnect);
		}

		/// <summary>unexpected: true when the call dropped rather than being ended by the user.</summary>
		public void Hangup(bool unexpected)
		{
			EndCall(VoiceManagerState.Disconnected, unexpected);
		}

		private void EndCall(VoiceManagerState state, bool unexpected)
		{
			if (!IsConnected)
			{
				return;
			}
			State = state;
			LastDisconnectWasUnexpected = unexpected;
			CurrentUser = null;
			Client = null;
			SessionType = VoiceSessionType.None;
			GameID = 0;
			AutoMatchSessionID = 0;
			Users.Clear();
			Disconnected?.Invoke(this, new CEventArgs<VoiceManagerState>(state));
		}

		public bool IsAutoMatchForGame(int gameId)
		{
			return IsConnected && SessionType == VoiceSessionType.AutoMatch && GameID == gameId;
		}

		/// <summary>announce: false changes the URL quietly; true or null raises PropertyChanged.</summary>
		public void SetInviteUrl(string url, bool? announce)
		{
			InviteUrl = url;
			if (announce != false)
			{
				// The plug-in reads this property's name through the hidden-string table, key 1076.
				OnPropertyChanged(D0rdBR3VMUbr42XTvK.mmrHv9810(1076));
			}
		}

		/// <summary>The clipboard's text when it is an http or https URL, else null.</summary>
		public string GetUrlFromClipboard()
		{
			string text = ClipboardUtility.Text?.Trim();
			return Uri.TryCreate(text, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? text : null;
		}

		/// <summary>Answers a voice invitation; the stand-in logs the answer.</summary>
		public void HandleVoiceEvent(string invitation, bool accept)
		{
			Logger.Info(accept ? "Voice invitation accepted" : "Voice invitation declined", new { Invitation = invitation });
		}

		public void DoPeriodicTasks()
		{
			PeriodicTaskRuns++;
		}

		public void Dispose()
		{
			Hangup(false);
		}

		/// <summary>A user left the call.</summary>
		public void RemoveUser(int userId)
		{
			VoiceUser user = Users.Find(u => u.ID == userId);
			if (user == null)
			{
				return;
			}
			Users.Remove(user);
			UserDisconnected?.Invoke(this, new UserDisconnectedEventArgs(VoiceDisconnectReason.Left));
		}

		public void ReportJoinStatus(VoiceManagerStatus status)
		{
			JoinSessionStatusUpdate?.Invoke(this, new VoiceStatusEventArgs(status));
		}

		/// <summary>reached: true when the user's voice reached the activation threshold.</summary>
		public void ReportThreshold(bool reached)
		{
			OnUserThreshold?.Invoke(this, new CEventArgs<bool>(reached));
		}

		public void RequestMuteSpeaker()
		{
			OnMuteSpeaker?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>userChoice: true when the user asked for it.</summary>
		public void RequestMuteUser(VoiceUser user, bool userChoice)
		{
			OnMuteUser?.Invoke(this, new CEventArgs<VoiceUser, bool>(user, userChoice));
		}
	}

	/// <summary>An auto-match session, kept by the hash of its session ID.</summary>
	public class Automatch
	{
		private static Dictionary<long, Automatch> sessions;

		public long Hash { get; private set; }

		public int GameID { get; private set; }

		public int PlayerCount { get; set; }

		public string Name { get; set; }

		public string Avatar { get; set; }

		public GameStates State { get; private set; }

		public int ClientID { get; private set; }

		/// <summary>The session with this hash, made for the game when there is none.</summary>
		public static Automatch Lookup(long hash, int gameId)
		{
			sessions ??= new Dictionary<long, Automatch>();
			if (!sessions.TryGetValue(hash, out Automatch session))
			{
				sessions[hash] = session = new Automatch { Hash = hash, GameID = gameId };
			}
			return session;
		}

		/// <summary>Records the game state and the overlay client (0: none) the match was reported with, and logs it.</summary>
		public void Process(GameStates state, int clientId)
		{
			State = state;
			ClientID = clientId;
			Logger.Debug("Auto-match processed", new { Hash, GameID, PlayerCount, Name, State, ClientID });
		}

		/// <summary>Joins this session's call; leaveCurrentCall false keeps a call that is already up.</summary>
		public void Join(bool leaveCurrentCall)
		{
			VoiceManager voice = VoiceManager.Instance;
			if (voice.IsConnected && !leaveCurrentCall)
			{
				return;
			}
			VoiceUser user = voice.CurrentUser ?? new VoiceUser { DisplayName = Name, AvatarUrl = Avatar };
			voice.Connect(user, VoiceSessionType.AutoMatch, GameID, Hash);
		}

		public void Create()
		{
			Join(true);
		}

		public void Cancel()
		{
			sessions.Remove(Hash);
			Logger.Debug("Auto-match cancelled", new { Hash });
		}
	}
}

namespace Curse.Radium.Voice.Audio
{
	public class AudioManager
	{
		private static AudioManager instance;

		public static AudioManager Instance => instance ??= new AudioManager();

		public float VoiceActivationLevel { get; set; } = 0.03f;

		public float RecordingVolumeLevel { get; set; } = 1f;

		public float PlaybackVolumeLevel { get; set; } = 1f;

		public bool IsDisposed { get; private set; }

		public void Dispose()
		{
			IsDisposed = true;
		}
	}
}

namespace NorsaRex.Contracts
{
	/// <summary>A voice user as sent to the overlay.</summary>
	public class VoiceUserEventData
	{
		public int Id { get; set; }

		public string DisplayName { get; set; }

		public string InGameName { get; set; }

		public bool IsMuted { get; set; }

		public string AvatarUrl { get; set; }

		public string InGameRegion { get; set; }

		public bool IsTalking { get; set; }

		public float Volume { get; set; }
	}
}
