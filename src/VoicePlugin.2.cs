/*
 * Connects a voice-chat engine to an in-game overlay. Commands sent by the overlay become calls on
 * the voice, audio and desktop-UI layers, and changes in voice state (connection, user list, mute,
 * invite URL, session status) go back to the overlay as named events. Initialize registers a URI
 * protocol, clamps the voice activation level and hooks the "voice" and "join" commands. Load
 * starts the voice manager, subscribes the handlers, and handles game commands that carry player,
 * game-state, auto-match, disconnect and group-frame data. Most state lives in the VoiceManager,
 * AudioManager and OverlayManager singletons, plus a cached player record and a static mute flag
 * kept here.
 */
using Curse.Common.Extensions;
using Curse.Hashing;
using Curse.Radium.Desktop.Models.Keybind;
using Curse.Radium.Overlay.GameCommands;
using Curse.Radium.Overlay.Hooking;
using Curse.Radium.Overlay.Networking;
using Curse.Radium.Voice;
using Curse.Radium.Voice.Audio;
using Curse.Voice.Contracts;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Curse.Common;
using Curse.Common.Base;
using Curse.Logging;
using Curse.Radium.Collections;
using Curse.Radium.Overlay;
using Curse.Radium.Plugins;
using Curse.Radium.Settings;
using Curse.Radium.Utilities;
using Laguna = Curse.Radium.Desktop.Laguna;
using L = Curse.Radium.Localization.L;

namespace CurseClient.Plugins.NorsaRex
{
    /// <summary>
    /// Exported through MEF as an IRadiumPlugin so the plugin host can discover and construct it;
    /// the host drives it through Initialize, Load, DoPeriodicTasks and Dispose.
    /// </summary>
    [Export(typeof(IRadiumPlugin))]
    public class VoicePlugin : IRadiumPlugin, IDisposable
    {
        #region Event Handlers

        /// <summary>
        /// Turns user-collection notifications into overlay events inside TaskEx.TryRun, and only
        /// while the voice manager reports Connected. A property change on one user sends
        /// UserUpdated for that user. A Reset, or a notification with no item lists, resends the
        /// whole list. Otherwise removed users send UserLeft before added users send UserJoined, so
        /// a Replace of one user sends one of each.
        /// </summary>
        private static void OnUserListChange(object sender, NotifyCollectionChangedEventArgs e)
        {
            TaskEx.TryRun(() =>
            {
                // Ignore updates that come in, when not connected.
                if (VoiceManager.Instance.State != VoiceManagerState.Connected)
                    return;

                // Checked first because a per-item property change arrives through the same
                // CollectionChanged event and would otherwise fall into the add/remove branches
                // below.
                var itemPropertyChanged = e as ItemPropertyChangedEventArgs;
                if (itemPropertyChanged != null)
                {
                    OverlayManager.Instance.TriggerEvent("CurseVoice.UserUpdated", ConvertToData((VoiceUser)itemPropertyChanged.Sender), 0, 0);
                    return;
                }
                // A Reset carries no item lists, so the only way to stay in sync is to send a
                // fresh snapshot of every user.
                if (e.Action == NotifyCollectionChangedAction.Reset || (e.OldItems == null && e.NewItems == null))
                {
                    var userList = VoiceManager.Instance.Users.Select(ConvertToData).ToArray();
                    // An empty snapshot is not sent, so a Reset that leaves no users produces no
                    // overlay event.
                    if (userList.Length > 0)
                        OverlayManager.Instance.TriggerEvent("CurseVoice.UserListUpdated", userList, 0, 0);
                    return;
                }
                if (e.OldItems != null && e.OldItems.Count > 0)
                {
                    foreach (var user in e.OldItems.Cast<VoiceUser>())
                        OverlayManager.Instance.TriggerEvent("CurseVoice.UserLeft", ConvertToData(user), 0, 0);
                }
                if (e.NewItems != null && e.NewItems.Count > 0)
                {
                    foreach (var user in e.NewItems.Cast<VoiceUser>())
                        OverlayManager.Instance.TriggerEvent("CurseVoice.UserJoined", ConvertToData(user), 0, 0);
                }
            });
        }

        /// <summary>
        /// Sends the current invite URL, or an empty string when there is none. It goes only to the
        /// connecting client when the event names one, and to every overlay client otherwise.
        /// </summary>
        private static void OnOverlayClientConnect(object sender, OverlayClientEventArgs e)
        {
            // Client is connecting, resend the invite url just to be safe.
            if (e.Client != null)
                e.Client.TriggerStringEvent("CurseVoice.InviteUrlChanged", (VoiceManager.Instance.InviteUrl ?? string.Empty));
            else
                OverlayManager.Instance.TriggerEvent("CurseVoice.InviteUrlChanged", (VoiceManager.Instance.InviteUrl ?? string.Empty), 0, 0);
        }

        /// <summary>
        /// Dispatches overlay commands by their exact string name. Any exception is caught and
        /// logged, so a failing command never escapes into the overlay service. Replies to queries
        /// (IsConnected, GetMicLevel, GetSoundLevel) pass gameID in the last TriggerEvent argument,
        /// while most other events pass zeros.
        /// </summary>
        private void OnOverlayCommand(int gameID, string command, string payload)
        {
            try
            {
                switch (command)
                {
                    case "CurseVoice.IsConnected":
                        // When connected, the reply is the full connected snapshot (current user,
                        // playback state and user list) rather than a bare flag.
                        if (VoiceManager.Instance.IsConnected)
                            OnConnected(gameID);
                        else
                            OverlayManager.Instance.TriggerEvent("CurseVoice.Disconnected", 0, gameID);
                        break;
                    case "CurseVoice.TogglePlayback":
                        ToggleMuteSound();
                        break;
                    case "CurseVoice.CreateSession":
                        int adHocChannelId;
                        // The payload must be a plain integer such as "42". Text like "abc" logs
                        // two warnings, and no call is started.
                        if (!int.TryParse(payload, out adHocChannelId))
                        {
                            Logger.Warn("Expected value to be an int");
                            Logger.Warn("Command not processed: " + command + " | " + payload);
                            break;
                        }
                        Laguna.Voice.RaiseStartAdHocCall(adHocChannelId);
                        break;
                    case "CurseVoice.OpenJoinWindow":
                        // The join URL comes from the clipboard, not from the payload. A null or
                        // empty clipboard value does nothing, so no SetJoinUrl event is sent and
                        // no join is attempted.
                        var url = VoiceManager.Instance.GetUrlFromClipboard();
                        Logger.Debug("Clipboard: " + url);
                        if (!string.IsNullOrEmpty(url))
                        {
                            OverlayManager.Instance.TriggerEvent("CurseVoice.SetJoinUrl", url, 0, 0);
                            Logger.Info("JoinSessionAsync - CurseVoice.OpenJoinWindow");
                            Laguna.Voice.RaiseTryJoinCall(url);
                        }
                        break;
                    case "CurseVoice.JoinSession":
                        Logger.Info("JoinSessionAsync - CurseVoice.JoinSession");
                        Laguna.Voice.RaiseTryJoinCall(payload);
                        break;
                    case "CurseVoice.JoinLastSession":
                        Logger.Info("JoinSessionAsync - CurseVoice.JoinLastSession");
                        // Rejoins with the invite URL the voice manager currently holds.
                        Laguna.Voice.RaiseTryJoinCall(VoiceManager.Instance.InviteUrl);
                        break;
                    case "CurseVoice.LeaveSession":
                        VoiceManager.Instance.Hangup(false);
                        break;
                    case "CurseVoice.GetInviteUrl":
                        break;
                    case "CurseVoice.CopyInviteUrl":
                        // The copy is attempted only when an invite URL exists, and the overlay
                        // learns whether the clipboard copy succeeded through ClipboardUpdated.
                        if (VoiceManager.Instance.InviteUrl != null)
                        {
                            var result = CopyInviteUrl();
                            OverlayManager.Instance.TriggerEvent("CurseVoice.ClipboardUpdated", result, 0, 0);
                        }
                        break;
                    case "CurseVoice.GetMicLevel":
                        OverlayManager.Instance.TriggerEvent("CurseVoice.MicLevel", AudioManager.Instance.RecordingVolumeLevel, 0, gameID);
                        break;
                    case "CurseVoice.SetMicLevel":
                        float micLevel;
                        // Parsed with the invariant culture, so "0.5" reads the same on every
                        // system locale. "0,5" fails because NumberStyles.Float does not allow
                        // group separators, and the command is logged and dropped.
                        if (!float.TryParse(payload, NumberStyles.Float, CultureInfo.InvariantCulture, out micLevel))
                        {
                            Logger.Warn("Expected value to be an float");
                            Logger.Warn("Command not processed: " + command + " | " + payload);
                            break;
                        }
                        // The value is applied unchanged, with no range check here, and then the
                        // desktop UI is told the new input level so both views agree.
                        AudioManager.Instance.RecordingVolumeLevel = micLevel;
                        Laguna.Voice.RaiseInputDeviceVolumeUpdated(micLevel);
                        break;
                    case "CurseVoice.GetSoundLevel":
                        OverlayManager.Instance.TriggerEvent("CurseVoice.SoundLevel", AudioManager.Instance.PlaybackVolumeLevel, 0, gameID);
                        break;
                    case "CurseVoice.SetSoundLevel":
                        float sndLevel;
                        if (!float.TryParse(payload, NumberStyles.Float, CultureInfo.InvariantCulture, out sndLevel))
                        {
                            Logger.Warn("Expected value to be an float");
                            Logger.Warn("Command not processed: " + command + " | " + payload);
                            break;
                        }
                        AudioManager.Instance.PlaybackVolumeLevel = sndLevel;
                        Laguna.Voice.RaiseOutputDeviceVolumeUpdated(sndLevel);
                        break;
                    case "CurseVoice.AcceptVoiceInvitation":
                        // The raw payload goes to the voice manager unparsed; the boolean
                        // separates accept (true) from decline (false).
                        VoiceManager.Instance.HandleVoiceEvent(payload, true);
                        break;
                    case "CurseVoice.DeclineVoiceInvitation":
                        VoiceManager.Instance.HandleVoiceEvent(payload, false);
                        break;
                    // These notifications are listed explicitly so that they end quietly instead
                    // of reaching the default branch's warning.
                    case "Game.StateChanged":
                    case "Overlay.Crashed":
                        break;
                    default:
                        Logger.Warn("Command not processed: " + command + " | " + payload);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to process Command: " + command + " | " + payload);
            }
        }

        /// <summary>
        /// Handles overlay commands aimed at one user. It needs a live connection and a user with a
        /// matching ID in the current list, and otherwise logs a warning and stops. Exceptions are
        /// caught and logged with the command, user ID and payload.
        /// </summary>
        private void OnOverlayUserCommand(int gameID, string command, int userID, string payload)
        {
            try
            {
                if (!VoiceManager.Instance.IsConnected)
                {
                    Logger.Warn("Not connected");
                    return;
                }
                var user = VoiceManager.Instance.Users.Find(u => u.ID == userID);
                if (user == null)
                {
                    Logger.Warn("User not found: " + userID);
                    return;
                }
                switch (command)
                {
                    // ProcessMuted toggles rather than sets, so sending MuteUser twice mutes and
                    // then unmutes. Only a self-mute passes userChoice true, which records the
                    // resulting state in _initMuteState.
                    case "CurseVoice.MuteUser":
                        // mute self, otherwise mute single user
                        if (VoiceManager.Instance.CurrentUser != null && VoiceManager.Instance.CurrentUser.ID == user.ID)
                        {
                            Logger.Info("User muted self from Overlay.");
                            ProcessMuted(user, true);
                        }
                        else
                        {
                            Logger.Info("User muted user from Overlay.", new { user.DisplayName });
                            ProcessMuted(user, false);
                        }
                        break;
                    case "CurseVoice.SetUserVolume":
                        float volume;
                        // Uses the same invariant-culture float parsing as the device level
                        // commands; a bad payload leaves the user's volume unchanged.
                        if (!float.TryParse(payload, NumberStyles.Float, CultureInfo.InvariantCulture, out volume))
                        {
                            Logger.Warn("Expected value to be an float");
                            Logger.Warn("UserCommand not processed: " + command + " | " + userID + " | " + payload);
                            break;
                        }
                        // The new volume is stored on the shared VoiceUser object, and the desktop
                        // UI is then told that this user's voice state changed.
                        user.Volume = volume;
                        Laguna.Voice.RaiseUserVoiceStateChanged(user);
                        break;
                    default:
                        Logger.Warn("UserCommand not processed: " + command + " | " + userID + " | " + payload);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to process UserCommand: " + command + " | " + userID + " | " + payload);
            }
        }

        /// <summary>
        /// Finds the auto-match session by the hash and game ID that the overlay supplied, updates
        /// its player count, and processes it as a started game tied to the overlay's gameID.
        /// </summary>
        private void OnOverlayAutoMatch(int gameID, AutoMatchArgs args)
        {
            var session = Automatch.Lookup(args.Hash, args.GameID);
            session.PlayerCount = args.PlayerCount;
            session.Process(GameStates.GameStarted, gameID);
        }

        /// <summary>
        /// Applies the player's answer to an auto-match prompt to the session with that ID. Join,
        /// Create and Dismiss each map to one session call. Timeout and any other value change
        /// nothing, and failures are logged.
        /// </summary>
        private void OnOverlayAutoMatchResponse(int gameID, long sessionID, AutoMatchResponseChoice response)
        {
            try
            {
                var session = Automatch.Lookup(sessionID);
                switch (response)
                {
                    case AutoMatchResponseChoice.Join:
                        session.Join(true);
                        break;
                    case AutoMatchResponseChoice.Create:
                        session.Create();
                        break;
                    case AutoMatchResponseChoice.Dismiss:
                        session.Cancel();
                        break;
                    case AutoMatchResponseChoice.Timeout:
                        // Ignored, expires on its own.
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "AutoMatch prompt response failed to be processed.");
            }
        }

        /// <summary>
        /// VoiceManager raises PropertyChanged for all of its properties, so only InviteUrl changes
        /// are forwarded, with null sent as an empty string.
        /// </summary>
        private void OnInviteUrlChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "InviteUrl")
                OverlayManager.Instance.TriggerEvent("CurseVoice.InviteUrlChanged", VoiceManager.Instance.InviteUrl ?? string.Empty, 0, 0);
        }

        /// <summary>
        /// A speaker-mute request from the voice manager flips playback mute the same way the
        /// overlay's TogglePlayback command does; errors are logged rather than thrown back to the
        /// event source.
        /// </summary>
        private void OnMuteSpeaker(object sender, EventArgs e)
        {
            try
            {
                ToggleMuteSound();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        #endregion Event Handlers

        /// <summary>
        /// Construction does no work; all setup happens in Initialize and Load.
        /// </summary>
        public VoicePlugin()
        {
        }

        #region IVoiceClient Implementation

        /// <summary>
        /// The plugin counts as busy for exactly as long as the voice manager is connected.
        /// </summary>
        public bool IsBusy
        {
            get { return VoiceManager.Instance.IsConnected; }
        }

        /// <summary>
        /// Opens the host's settings view at the voice settings page.
        /// </summary>
        public static void ShowOptions()
        {
            PluginManager.Instance.ShowSettings(L.Settings_Voice);
        }

        #endregion IVoiceClient Implementation

        #region IRadiumPlugin Implementation

        public bool IsInitialized { get; set; }

        /// <summary>
        /// Registers the "cursevoice" URI scheme to launch the entry assembly with "/nologin". It
        /// then reloads voice settings, clamps the activation level and registers the command
        /// handlers. IsInitialized becomes true only when every step succeeds. The inner try keeps
        /// a failure in the activation-level adjustment from blocking command registration.
        /// </summary>
        public void Initialize()
        {
            try
            {
                Curse.Common.ProtocolHandler.Register("cursevoice", Curse.Radium.RadiumApp.ApplicationTitle, Assembly.GetEntryAssembly().Location, "/nologin");

                Logger.Debug("Starting up CurseVoice Plugin");
                VoiceSettings.Instance.Reload();

                try
                {
                    // Levels above 0.5 are replaced with 0.03, and the desktop UI is told the new
                    // value. A stored 0.8 becomes 0.03, while exactly 0.5 is kept.
                    if (AudioManager.Instance.VoiceActivationLevel > 0.5)
                    {
                        var newValue = 0.03f;
                        AudioManager.Instance.VoiceActivationLevel = newValue;
                        Laguna.Voice.RaiseVoiceActivationLevelUpdated(newValue);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                CommandProcessor.Register("voice", OnVoiceCommand);
                CommandProcessor.Register("join", OnVoiceCommand);

                IsInitialized = true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Shared by the "voice" and "join" commands. It brings the main window forward and asks
        /// the desktop layer to join the call named by param; the boolean argument is not used.
        /// </summary>
        private void OnVoiceCommand(string param, bool bool1)
        {
            try
            {
                _hasDelayedClipboardLookup = true;
                Laguna.Window.RaiseShowWindow();
                Logger.Info("JoinSessionAsync - OnVoiceCommand");
                Laguna.Voice.RaiseTryJoinCall(param);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        public bool IsLoaded { get; set; }

        /// <summary>
        /// Runs once; IsLoaded makes later calls return at once. The game-command handler is
        /// attached before ProcessQueue runs, so commands queued before loading reach it.
        /// </summary>
        public void Load()
        {
            if (IsLoaded)
                return;

            VoiceManager.Instance.Initialize();
            // When the application is about to update, any voice session is left with state
            // Disconnected; failures are only logged so the update can go on.
            PluginManager.Instance.ApplicationUpdate += delegate
            {
                try
                {
                    if (VoiceManager.Instance.IsConnected)
                        Logger.Warn("User is in a voice session, saving invite URL to rejoin.");

                    VoiceManager.Instance.Leave(VoiceManagerState.Disconnected);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            };

            SubscribeToEvents();

            IsLoaded = true;

            // Runs for each game command from a game. It updates the player, display order,
            // watcher game state, auto-match session, forced disconnect and group frame, in that
            // order. Any exception stops the remaining steps for that command and is logged.
            GameCommandEventArgs<GameCommand>.Received += (o, e) =>
            {
                try
                {
                    if (e.Command.Player != null)
                    {
                        // The player is cached for later auto-match sessions. The voice server
                        // profile (avatar and display name) is updated only when the connected
                        // session belongs to the game that sent the command.
                        _playerInfo = e.Command.Player;
                        GameBehaviorManager.Instance[e.GameID].SetPlayer(_playerInfo);
                        if (VoiceManager.Instance.IsConnected && VoiceManager.Instance.GameID == e.GameID && VoiceManager.Instance.Client != null)
                            VoiceManager.Instance.Client.UpdateUser(null, _playerInfo.AvatarURL, _playerInfo.DisplayName, null);
                    }
                    // Display order is forwarded only when it has at least one entry.
                    if (e.Command.DisplayOrder != null && e.Command.DisplayOrder.Length > 0)
                    {
                        OverlayManager.Instance.TriggerEvent("CurseVoice.DisplayOrder", e.Command.DisplayOrder, e.GameID, 0);
                    }

                    // Look for any matching process watchers for data from the overlay.
                    var watcherList = ProcessManager.Instance.Watching.Where(p => p.Config.GameID == e.GameID).ToList();
                    // Without a watched process for this game ID, every later step (state,
                    // auto-match, disconnect, group frame) is skipped for this command.
                    if (!watcherList.Any())
                    {
                        Logger.Warn("Unable to process game command. A watched process could not be found, matching the command's game ID.", e);
                        return;
                    }

                    // Update process manager, so we can listen for program closed events (if applicable).
                    if (e.Command.GameState != GameStates.Unknown)
                    {
                        // Every watcher matching the game ID receives the same state, and Unknown
                        // states are never written.
                        foreach (var watcher in watcherList)
                            watcher.GameState = e.Command.GameState;

                        OverlayManager.Instance.TriggerEvent("Game.StateChange", e.Command.GameState.ToString(), e.GameID, 0);
                    }

                    // Stays 0 when the command has no auto-match data; the disconnect check below
                    // relies on that.
                    long automatchHash = 0;
                    if (e.Command.Automatch != null)
                    {
                        var am = e.Command.Automatch;
                        Logger.Info("Processing auto-match command.", new { e.GameID, e.Path });
                        // The session ID string is hashed to the long key used both for Automatch
                        // lookups and for comparing against VoiceManager.AutoMatchSessionID.
                        automatchHash = MurmurHash2.ComputeHash(am.SessionID);

                        var session = Automatch.Lookup(automatchHash, e.GameID);
                        session.PlayerCount = am.PlayerCount;
                        if (_playerInfo != null)
                        {
                            session.Name = _playerInfo.DisplayName;
                            session.Avatar = _playerInfo.AvatarURL;
                        }
                        session.Process(e.Command.GameState);
                    }

                    if (e.Command.ShouldDisconnect)
                    {
                        Logger.Info("Disconnect Requested", new
                        {
                            CurrentType = VoiceManager.Instance.SessionType,
                            CurrentGameID = VoiceManager.Instance.GameID,
                            CurrentAutomatchSessionID = VoiceManager.Instance.AutoMatchSessionID
                        });

                        // A disconnect request only ends an auto-match call for this game. It
                        // hangs up when the command has no auto-match data or names a different
                        // session. If the current session hash is H and the command's session also
                        // hashes to H, the call is kept. A different hash clears the invite URL,
                        // sends ForceDisconnect and hangs up.
                        if (VoiceManager.Instance.IsAutoMatchForGame(e.GameID))
                        {
                            if (e.Command.Automatch == null || VoiceManager.Instance.AutoMatchSessionID != automatchHash)
                            {
                                VoiceManager.Instance.SetInviteUrl(null, null);
                                OverlayManager.Instance.TriggerEvent("CurseVoice.ForceDisconnect", e.GameID, 0);
                                VoiceManager.Instance.Hangup(false);
                            }
                        }
                    }

                    if (e.Command.GroupFrame != null)
                    {
                        OverlayManager.Instance.TriggerEvent("CurseVoice.GroupFrame", e.Command.GroupFrame, e.GameID, 0);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            };
            GameCommandEventArgs<GameCommand>.ProcessQueue();
        }

        /// <summary>
        /// Forwards the host's periodic tick to the voice manager.
        /// </summary>
        public void DoPeriodicTasks()
        {
            VoiceManager.Instance.DoPeriodicTasks();
        }

        #endregion IRadiumPlugin Implementation

        /// <summary>
        /// Toggles only when playback is muted, so calling it never mutes anything.
        /// </summary>
        public static void UnMuteSound()
        {
            if (VoiceManager.Instance.PlaybackMuted)
                ToggleMuteSound();
        }

        /// <summary>
        /// Flips playback mute and tells the desktop UI, then keeps the current user's microphone
        /// in step with it. Muting playback also mutes an unmuted mic, and unmuting playback
        /// unmutes a muted mic. When ProcessMuted unmutes the current user it calls UnMuteSound,
        /// but PlaybackMuted is already false by then, so no second toggle happens.
        /// </summary>
        public static void ToggleMuteSound()
        {
            VoiceManager.Instance.PlaybackMuted = !VoiceManager.Instance.PlaybackMuted;
            Laguna.Voice.RaiseToggleMuteSound(VoiceManager.Instance.PlaybackMuted);

            // If current user is null, return, we can still set the speaker as muted but not the mic.
            if (VoiceManager.Instance.CurrentUser == null)
                return;

            // Without a current user the method has already returned above, so PlaybackHalted and
            // PlaybackResumed are sent only when someone is in a session.
            if (VoiceManager.Instance.PlaybackMuted)
            {
                if (!VoiceManager.Instance.CurrentUser.IsMuted)
                {
                    Logger.Info("Mute Current User from mute sound, user wasn't already muted.");
                    ProcessMuted(VoiceManager.Instance.CurrentUser);
                }
                OverlayManager.Instance.TriggerEvent("CurseVoice.PlaybackHalted", 0, 0);
            }
            else
            {
                if (VoiceManager.Instance.CurrentUser.IsMuted)
                {
                    Logger.Info("Unmute Current User from mute sound, user is muted.");
                    ProcessMuted(VoiceManager.Instance.CurrentUser);
                }
                OverlayManager.Instance.TriggerEvent("CurseVoice.PlaybackResumed", 0, 0);
            }
            Logger.Info("Voice Playback is muted: " + VoiceManager.Instance.PlaybackMuted);
        }

        /// <summary>
        /// Passes through the voice manager's flag; OnConnected uses it to decide whether to
        /// restore playback.
        /// </summary>
        public static bool LastDisconnectWasUnexpected
        {
            get { return VoiceManager.Instance.LastDisconnectWasUnexpected; }
        }

        /// <summary>
        /// Calls UnsubscribeFromEvents first so that handlers removed there are not attached twice
        /// by repeated calls. Overlay service handlers are attached only when the service exists at
        /// this moment.
        /// </summary>
        private void SubscribeToEvents()
        {
            UnsubscribeFromEvents();

            VoiceManager.Instance.JoinSessionStatusUpdate += OnVoiceStatusChanged;
            VoiceManager.Instance.Disconnected += OnVoiceServerDisconnected;
            VoiceManager.Instance.Connected += OnConnected;
            VoiceManager.Instance.PropertyChanged += OnInviteUrlChanged;
            VoiceManager.Instance.OnMuteSpeaker += OnMuteSpeaker;
            VoiceManager.Instance.OnMuteUser += OnUserMutedSomeOneElse;
            VoiceManager.Instance.UserDisconnected += OnUserDisconnected;
            VoiceManager.Instance.OnUserThreshold += OnUserThreshold;
            VoiceManager.Instance.Users.CollectionChanged += OnUserListChange;

            if (OverlayManager.Instance.Service != null)
            {
                OverlayManager.Instance.Service.OnConnect += OnOverlayClientConnect;
                OverlayManager.Instance.Service.OnCommand += OnOverlayCommand;
                OverlayManager.Instance.Service.OnUserCommand += OnOverlayUserCommand;
                OverlayManager.Instance.Service.OnAutoMatch += OnOverlayAutoMatch;
                OverlayManager.Instance.Service.OnAutoMatchUserResponse += OnOverlayAutoMatchResponse;
            }
        }

        /// <summary>
        /// When the voice manager signals true, this finds the active keybind with ID 1 and sends
        /// the native input string of its first binding as PTTEnabled. A false signal, a missing
        /// keybind or an empty binding sends nothing.
        /// </summary>
        private void OnUserThreshold(object sender, CEventArgs<bool> e)
        {
            if (e.Value)
            {
                // If user reaches threshold for voice activation set to voice enabled and on.
                var ptt = InputManager.Instance.ActiveKeybinds.FirstOrDefault(x => x.KeybindID == 1);
                if (ptt != null)
                {
                    var inputEvent = ptt.Binding.FirstOrDefault();
                    if (inputEvent != null)
                        OverlayManager.Instance.TriggerEvent("CurseVoice.PTTEnabled", inputEvent.NativeInputString, 0, 0);
                }
            }
        }

        /// <summary>
        /// The user comes from the single-value base type of the event args, and Value2 is passed
        /// on as the userChoice flag.
        /// </summary>
        private void OnUserMutedSomeOneElse(object sender, CEventArgs<VoiceUser, bool> e)
        {
            try
            {
                ProcessMuted(((CEventArgs<VoiceUser>)e).Value, e.Value2);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private static void OnUserDisconnected(object sender, UserDisconnectedEventArgs e)
        {
        }

        private void UnsubscribeFromEvents()
        {
            VoiceManager.Instance.JoinSessionStatusUpdate -= OnVoiceStatusChanged;
            VoiceManager.Instance.Disconnected -= OnVoiceServerDisconnected;
            VoiceManager.Instance.Connected -= OnConnected;
            VoiceManager.Instance.PropertyChanged -= OnInviteUrlChanged;
            VoiceManager.Instance.UserDisconnected -= OnUserDisconnected;
            VoiceManager.Instance.OnUserThreshold -= OnUserThreshold;
            VoiceManager.Instance.Users.CollectionChanged -= OnUserListChange;

            if (OverlayManager.Instance.Service != null)
            {
                OverlayManager.Instance.Service.OnConnect -= OnOverlayClientConnect;
                OverlayManager.Instance.Service.OnCommand -= OnOverlayCommand;
                OverlayManager.Instance.Service.OnUserCommand -= OnOverlayUserCommand;
                OverlayManager.Instance.Service.OnAutoMatch -= OnOverlayAutoMatch;
                OverlayManager.Instance.Service.OnAutoMatchUserResponse -= OnOverlayAutoMatchResponse;
            }
        }

        /// <summary>
        /// Every disconnect state raised by the voice manager reaches the overlay as the same
        /// Disconnected event.
        /// </summary>
        private static void OnVoiceServerDisconnected(object sender, CEventArgs<VoiceManagerState> e)
        {
            OverlayManager.Instance.TriggerEvent("CurseVoice.Disconnected", 0, 0);
        }

        /// <summary>
        /// Sends the connected snapshot to all games (gameID 0), then unmutes playback unless the
        /// last disconnect was unexpected. After an unexpected drop, playback mute stays as it was.
        /// </summary>
        private static void OnConnected(object sender, EventArgs e)
        {
            OnConnected(0);
            try
            {
                if (!LastDisconnectWasUnexpected)
                    UnMuteSound();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Does nothing until the voice manager has a current user. It sends Connected, then
        /// PlaybackHalted when playback is muted, then the full user list. Unlike OnUserListChange,
        /// it sends the list even when it is empty.
        /// </summary>
        private static void OnConnected(int gameID)
        {
            var user = VoiceManager.Instance.CurrentUser;
            if (user == null)
                return;

            var userData = ConvertToData(user);
            OverlayManager.Instance.TriggerEvent("CurseVoice.Connected", userData, 0, gameID);
            if (VoiceManager.Instance.PlaybackMuted)
                OverlayManager.Instance.TriggerEvent("CurseVoice.PlaybackHalted", 0, 0);

            var userList = VoiceManager.Instance.Users.Select(ConvertToData).ToArray();
            OverlayManager.Instance.TriggerEvent("CurseVoice.UserListUpdated", userList, 0, gameID);
        }

        private static void OnVoiceStatusChanged(object sender, VoiceStatusEventArgs e)
        {
            OnVoiceStatusChanged(e.Status);
        }

        /// <summary>
        /// Sends the status to the overlay as the enum member's name.
        /// </summary>
        private static void OnVoiceStatusChanged(VoiceManagerStatus status)
        {
            OverlayManager.Instance.TriggerEvent("CurseVoice.SessionStatus", status.ToString(), 0, 0);
        }

        /// <summary>
        /// Returns the clipboard utility's result for copying the current invite URL.
        /// </summary>
        public static bool CopyInviteUrl()
        {
            return ClipboardUtility.Copy(VoiceManager.Instance.InviteUrl);
        }

        /// <summary>
        /// Toggles the user's IsMuted rather than setting it. Unmuting the current user also
        /// restores playback through UnMuteSound. With userChoice true, the resulting state is
        /// stored in _initMuteState. A null user throws inside the try and is logged as a warning,
        /// so nothing is sent.
        /// </summary>
        public static void ProcessMuted(VoiceUser user, bool userChoice = false)
        {
            try
            {
                user.IsMuted = !user.IsMuted;
                if (VoiceManager.Instance.CurrentUser == user && !user.IsMuted)
                    UnMuteSound();
                Laguna.Voice.RaiseUserVoiceStateChanged(user);
                if (userChoice)
                    _initMuteState = user.IsMuted;

                var userData = ConvertToData(user);
                OverlayManager.Instance.TriggerEvent("CurseVoice.UserUpdated", userData, 0, 0);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Unable to mute user.");
            }
        }

        /// <summary>
        /// Copies the user's fields into a new event object at the moment of the call, so the
        /// overlay gets a snapshot and later changes need a fresh event.
        /// </summary>
        private static VoiceUserEventData ConvertToData(VoiceUser user)
        {
            return new VoiceUserEventData
            {
                Id = user.ID,
                DisplayName = user.DisplayName,
                InGameName = user.InGameName,
                IsMuted = user.IsMuted,
                AvatarUrl = user.AvatarUrl,
                InGameRegion = user.InGameRegion,
                IsTalking = user.IsTalking,
                Volume = user.Volume,
            };
        }

        /// <summary>
        /// Each manager is disposed in its own try, so a failure disposing the voice manager still
        /// lets the audio manager be disposed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                VoiceManager.Instance.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to cleanly dispose voice manager!");
            }

            try
            {
                AudioManager.Instance.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to cleanly dispose audio manager!");
            }
        }

        #region Fields

        private bool _hasDelayedClipboardLookup;
        /// <summary>
        /// The last player record from a game command; it supplies the auto-match session name and
        /// avatar, and the voice profile update.
        /// </summary>
        private PlayerData _playerInfo;
        /// <summary>
        /// Static so that the static ProcessMuted can write it; it holds the mute state produced by
        /// the user's own last mute choice.
        /// </summary>
        private static bool _initMuteState;

        #endregion Fields
    }
}
