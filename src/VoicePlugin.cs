/*
 * Connects the client's voice system to the in-game overlay and to running games. Initialize
 * registers the link protocol and the command routes that lead to OnProtocolCommand. Load starts
 * the VoiceManager singleton and attaches its events, and the overlay service's events, to the
 * handlers here. Voice-side events push user, mute, invite and status updates out to overlay
 * clients. Overlay commands and game commands flow back into VoiceManager, AudioManager,
 * Laguna.Voice raises and Automatch sessions. The instance keeps only the init and load flags, a
 * join-request flag and the last player a game reported; mute and volume state live in the
 * VoiceManager and AudioManager singletons.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using System.Reflection;

using App.Bootstrap;
using Curse.Common;
using Curse.Common.Extensions;
using Curse.Hashing;
using Curse.Logging;
using Curse.Radium;
using Curse.Radium.Collections;
using Curse.Radium.Desktop;
using Curse.Radium.Desktop.Models.Keybind;
using Curse.Radium.Overlay;
using Curse.Radium.Overlay.GameCommands;
using Curse.Radium.Overlay.Networking;
using Curse.Radium.Overlay.Hooking;
using Curse.Radium.Plugins;
using Curse.Radium.Settings;
using Curse.Radium.Voice;
using Curse.Radium.Voice.Audio;
using Curse.Radium.Utilities;
using NorsaRex.Contracts;
using Curse.Radium.Localization;

namespace CurseClient.Plugins.NorsaRex
{
		/// <summary>
		/// Exported through MEF as an IRadiumPlugin, so the host builds it through the
		/// parameterless constructor and then drives it through Initialize, Load, DoPeriodicTasks
		/// and Dispose.
		/// </summary>
		[Export(typeof(IRadiumPlugin))]
		public class VoicePlugin : IRadiumPlugin, IDisposable
		{
			/// <summary>
			/// True exactly while the VoiceManager reports a live connection, so being busy is tied
			/// to being in a call.
			/// </summary>
			public bool IsBusy
			{
				get
				{
					return VoiceManager.Instance.IsConnected;
				}
			}

			/// <summary>
			/// Asks the PluginManager to open its settings view at the voice settings entry,
			/// passing no further argument.
			/// </summary>
			public static void ShowOptions()
			{
				PluginManager.Instance.ShowSettings(L.Settings_Voice, null);
			}

			public bool IsInitialized
			{
				get
				{
					return this.isInitialized;
				}
				set
				{
					this.isInitialized = value;
				}
			}

			/// <summary>
			/// Registration steps run in order inside one try block, so IsInitialized becomes true
			/// only if every step before it completed. A failure is logged, and the flag stays
			/// false.
			/// </summary>
			public void Initialize()
			{
				try
				{
					// Registers the link protocol against the entry assembly's path, so opening
					// such a link starts this executable.
					ProtocolHandler.Register(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(230), RadiumApp.ApplicationTitle, Assembly.GetEntryAssembly().Location, null);
					Logger.Debug(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(254), null);
					VoiceSettings.Instance.Reload();
					// Kept in its own try block so that a failure while reading or adjusting the
					// audio level is logged but does not stop the command registrations below.
					try
					{
						// A stored activation level above 0.5 is reset to 0.03 and announced
						// through Laguna.Voice. For example, 0.8 becomes 0.03, while 0.5 and
						// anything lower are left unchanged.
						if (AudioManager.Instance.VoiceActivationLevel > 0.5)
						{
							AudioManager.Instance.VoiceActivationLevel = 0.03f;
							Laguna.Voice.RaiseVoiceActivationLevelUpdated(0.03f, false);
						}
					}
					catch (Exception ex)
					{
						Logger.Error(ex, null);
					}
					// Two command names are registered, and both are routed to the same
					// OnProtocolCommand handler.
					CommandProcessor.Register(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(316), OnProtocolCommand, false);
					CommandProcessor.Register(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(330), OnProtocolCommand, false);
					this.IsInitialized = true;
				}
				catch (Exception ex)
				{
					Logger.Error(ex, null);
				}
			}

			/// <summary>
			/// Raises the main window and asks Laguna.Voice to try joining the call named by the
			/// URL. The boolean option is not read.
			/// </summary>
			private void OnProtocolCommand(string url, bool option)
			{
				try
				{
					// Records that a join was requested through a link before the join attempt is
					// raised.
					this.joinRequested = true;
					Laguna.Window.RaiseShowWindow();
					Logger.Info(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(342), null);
					Laguna.Voice.RaiseTryJoinCall(url);
				}
				catch (Exception ex)
				{
					Logger.Error(ex, null);
				}
			}

			public bool IsLoaded
			{
				get
				{
					return this.isLoaded;
				}
				set
				{
					this.isLoaded = value;
				}
			}

			/// <summary>
			/// Returns early on a repeat call, which keeps event handlers from being attached
			/// twice.
			/// </summary>
			public void Load()
			{
				if (this.IsLoaded)
				{
					return;
				}
				VoiceManager.Instance.Initialize();
				// ApplicationUpdate is attached only here, behind the IsLoaded guard, so exactly
				// one handler is registered.
				PluginManager.Instance.ApplicationUpdate += this.OnApplicationUpdate;
				this.SubscribeEvents();
				this.IsLoaded = true;
				// The Received handler is attached before ProcessQueue runs, so anything that call
				// delivers through Received reaches OnGameCommandReceived.
				GameCommandEventArgs<GameCommand>.Received += this.OnGameCommandReceived;
				GameCommandEventArgs<GameCommand>.ProcessQueue();
			}

			/// <summary>
			/// Leaves the voice session on every application update, whether or not a call is
			/// active. The warning is logged only when a call was actually connected.
			/// </summary>
			private void OnApplicationUpdate(object sender, EventArgs e)
			{
				try
				{
					if (VoiceManager.Instance.IsConnected)
					{
						Logger.Warn(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(412), null);
					}
					VoiceManager.Instance.Leave(VoiceManagerState.MuteUnexpectedDisconnect);
				}
				catch (Exception ex)
				{
					Logger.Error(ex, null);
				}
			}

			/// <summary>
			/// Processes one command a game reported. The steps run in a fixed order: player,
			/// display order, and then game state, automatch, disconnect and group frame. The last
			/// four run only while at least one watched process belongs to the command's GameID.
			/// </summary>
			private void OnGameCommandReceived(object sender, GameCommandEventArgs<GameCommand> e)
			{
				try
				{
					if (e.Command.Player != null)
					{
						// The player is stored on the instance, so later automatch commands that
						// carry no player still get a name and avatar.
						this.player = e.Command.Player;
						GameBehaviorManager.Instance[e.GameID].SetPlayer(this.player);
						// The voice client's user profile is refreshed only when a call is
						// connected for this same game and a client object exists.
						if (VoiceManager.Instance.IsConnected && VoiceManager.Instance.GameID == e.GameID && VoiceManager.Instance.Client != null)
						{
							VoiceManager.Instance.Client.UpdateUser(null, this.player.AvatarURL, this.player.DisplayName, null);
						}
					}
					if (e.Command.DisplayOrder != null && e.Command.DisplayOrder.Length != 0)
					{
						OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(528), e.Command.DisplayOrder, e.GameID, 0);
					}
					// Collects every watched process whose config matches the game. If none match,
					// the command is logged with a warning and nothing after this point runs.
					List<ProcessEventArgs> watchedProcesses = ProcessManager.Instance.Watching.Where(p => p.Config.GameID == e.GameID).ToList();
					if (!watchedProcesses.Any())
					{
						Logger.Warn(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(578), e);
					}
					else
					{
						// An Invalid state is skipped. Any other state is written to each matching
						// process and then sent to the overlay as the enum's name.
						if (e.Command.GameState != GameStates.Invalid)
						{
							foreach (ProcessEventArgs process in watchedProcesses)
							{
								process.GameState = e.Command.GameState;
							}
							OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(784), e.Command.GameState.ToString(), e.GameID, 0);
						}
						// The hash stays 0 when the command has no automatch data. The disconnect
						// check below does not compare it in that case, because a null Automatch
						// already satisfies its condition.
						long sessionHash = 0L;
						if (e.Command.Automatch != null)
						{
							AutomatchData automatchData = e.Command.Automatch;
							Logger.Info(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(820), new
							{
								GameID = e.GameID,
								Path = e.Path
							});
							// The session ID string is reduced to a 64-bit MurmurHash2 value. That
							// value is the key used to look up the Automatch for this game, and to
							// compare against VoiceManager's AutoMatchSessionID.
							sessionHash = MurmurHash2.ComputeHash(automatchData.SessionID, false);
							Automatch automatch = Automatch.Lookup(sessionHash, e.GameID);
							automatch.PlayerCount = automatchData.PlayerCount;
							if (this.player != null)
							{
								automatch.Name = this.player.DisplayName;
								automatch.Avatar = this.player.AvatarURL;
							}
							// Processing uses the game state reported with this command and client
							// ID 0, because no overlay client made this request.
							automatch.Process(e.Command.GameState, 0);
						}
						if (e.Command.ShouldDisconnect)
						{
							Logger.Info(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(884), new
							{
								VoiceManager.Instance.SessionType,
								VoiceManager.Instance.GameID,
								VoiceManager.Instance.AutoMatchSessionID
							});
							// Hangs up only an automatch call for this game, and only when the
							// command names no session or names a different one. For example, if
							// the current session ID is 42 and the command hashes to 42, the call
							// stays up. If it hashes to 7, the invite URL is cleared, the overlay
							// is notified and the call ends.
							if (VoiceManager.Instance.IsAutoMatchForGame(e.GameID) && (e.Command.Automatch == null || VoiceManager.Instance.AutoMatchSessionID != sessionHash))
							{
								VoiceManager.Instance.SetInviteUrl(null, null);
								OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(928), e.GameID, 0);
								VoiceManager.Instance.Hangup(false);
							}
						}
						if (e.Command.GroupFrame != null)
						{
							OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(984), e.Command.GroupFrame, e.GameID, 0);
						}
					}
				}
				catch (Exception ex)
				{
					Logger.Error(ex, null);
				}
			}

			/// <summary>
			/// Calls UnsubscribeEvents first so that calling this again does not attach the
			/// handlers that method removes a second time. The overlay service handlers are
			/// attached only when a Service exists at the time of the call.
			/// </summary>
			private void SubscribeEvents()
			{
				this.UnsubscribeEvents();
				VoiceManager.Instance.JoinSessionStatusUpdate += VoicePlugin.OnJoinSessionStatusUpdate;
				VoiceManager.Instance.Disconnected += VoicePlugin.OnVoiceDisconnected;
				VoiceManager.Instance.Connected += VoicePlugin.OnVoiceConnected;
				VoiceManager.Instance.PropertyChanged += VoicePlugin.OnVoiceManagerPropertyChanged;
				VoiceManager.Instance.OnMuteSpeaker += this.OnMuteSpeaker;
				VoiceManager.Instance.OnMuteUser += this.OnMuteUser;
				VoiceManager.Instance.UserDisconnected += VoicePlugin.OnUserDisconnected;
				VoiceManager.Instance.OnUserThreshold += this.OnUserThreshold;
				VoiceManager.Instance.Users.CollectionChanged += VoicePlugin.OnUsersCollectionChanged;
				if (OverlayManager.Instance.Service != null)
				{
					OverlayManager.Instance.Service.OnConnect += this.OnOverlayClientConnected;
					OverlayManager.Instance.Service.OnCommand += this.OnOverlayCommand;
					OverlayManager.Instance.Service.OnUserCommand += this.OnOverlayUserCommand;
					OverlayManager.Instance.Service.OnAutoMatch += this.OnAutoMatch;
					OverlayManager.Instance.Service.OnAutoMatchUserResponse += this.OnAutoMatchUserResponse;
				}
			}

			/// <summary>
			/// Runs only when the event value is true. It takes the active keybind whose KeybindID
			/// is 1, reads its first binding and sends that binding's native input string to the
			/// overlay. If the keybind or the binding is missing, nothing is sent.
			/// </summary>
			private void OnUserThreshold(object sender, CEventArgs<bool> e)
			{
				if (e.Value)
				{
					LagunaKeybind keybind = InputManager.Instance.ActiveKeybinds.FirstOrDefault(k => k.KeybindID == 1);
					if (keybind != null)
					{
						LagunaInputEventConfig binding = keybind.Binding.FirstOrDefault();
						if (binding != null)
						{
							OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1030), binding.NativeInputString, 0, 0);
						}
					}
				}
			}

			/// <summary>
			/// Value is the affected user and Value2 is the user-choice flag, which is passed
			/// straight to ProcessMuted.
			/// </summary>
			private void OnMuteUser(object sender, CEventArgs<VoiceUser, bool> e)
			{
				try
				{
					VoicePlugin.ProcessMuted(e.Value, e.Value2);
				}
				catch (Exception ex)
				{
					Logger.Error(ex, null);
				}
			}

			private static void OnUserDisconnected(object sender, UserDisconnectedEventArgs e)
			{
				try
				{
					VoiceDisconnectReason reason = e.Reason;
				}
				catch (Exception ex)
				{
					Logger.Error(ex, null);
				}
			}

			/// <summary>
			/// Any speaker-mute request from VoiceManager flips playback mute through the same path
			/// the overlay toggle uses.
			/// </summary>
			private void OnMuteSpeaker(object sender, EventArgs e)
			{
				try
				{
					VoicePlugin.ToggleMuteSound();
				}
				catch (Exception ex)
				{
					Logger.Error(ex, null);
				}
			}

			/// <summary>
			/// Mirrors SubscribeEvents, so any handler added there must be removed here with the
			/// same static or instance target, or repeated subscription will stack handlers.
			/// </summary>
			private void UnsubscribeEvents()
			{
				VoiceManager.Instance.JoinSessionStatusUpdate -= VoicePlugin.OnJoinSessionStatusUpdate;
				VoiceManager.Instance.Disconnected -= VoicePlugin.OnVoiceDisconnected;
				VoiceManager.Instance.Connected -= VoicePlugin.OnVoiceConnected;
				VoiceManager.Instance.PropertyChanged -= VoicePlugin.OnVoiceManagerPropertyChanged;
				VoiceManager.Instance.OnMuteSpeaker -= this.OnMuteSpeaker;
				VoiceManager.Instance.OnMuteUser -= this.OnMuteUser;
				VoiceManager.Instance.UserDisconnected -= VoicePlugin.OnUserDisconnected;
				VoiceManager.Instance.OnUserThreshold -= this.OnUserThreshold;
				VoiceManager.Instance.Users.CollectionChanged -= VoicePlugin.OnUsersCollectionChanged;
				if (OverlayManager.Instance.Service != null)
				{
					OverlayManager.Instance.Service.OnConnect -= this.OnOverlayClientConnected;
					OverlayManager.Instance.Service.OnCommand -= this.OnOverlayCommand;
					OverlayManager.Instance.Service.OnUserCommand -= this.OnOverlayUserCommand;
					OverlayManager.Instance.Service.OnAutoMatch -= this.OnAutoMatch;
					OverlayManager.Instance.Service.OnAutoMatchUserResponse -= this.OnAutoMatchUserResponse;
				}
			}

			/// <summary>
			/// Reacts to one property name only. It sends the current InviteUrl to the overlay, and
			/// a null URL is sent as an empty string.
			/// </summary>
			private static void OnVoiceManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1076))
				{
					OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1098), VoiceManager.Instance.InviteUrl ?? "", 0, 0);
				}
			}

			/// <summary>
			/// Sends a disconnect event with no payload, game 0 and client 0, whatever state the
			/// event reports.
			/// </summary>
			private static void OnVoiceDisconnected(object sender, CEventArgs<VoiceManagerState> e)
			{
				OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1156), 0, 0);
			}

			/// <summary>
			/// Pushes the full voice state to the overlay on connect. Playback is unmuted only when
			/// the previous disconnect was not unexpected, so a reconnect after an unexpected drop
			/// keeps sound muted.
			/// </summary>
			private static void OnVoiceConnected(object sender, EventArgs e)
			{
				VoicePlugin.SendVoiceState(0);
				try
				{
					if (!VoicePlugin.LastDisconnectWasUnexpected)
					{
						VoicePlugin.UnMuteSound();
					}
				}
				catch (Exception ex)
				{
					Logger.Error(ex, null);
				}
			}

			/// <summary>
			/// Does nothing without a current user. Otherwise it sends the current user's record,
			/// then a playback-muted event if sound is muted, and then the full user list. Replies
			/// to one overlay query pass that client's ID; connection handling passes 0.
			/// </summary>
			private static void SendVoiceState(int clientId)
			{
				VoiceUser currentUser = VoiceManager.Instance.CurrentUser;
				if (currentUser == null)
				{
					return;
				}
				OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1206), VoicePlugin.CreateUserEventData(currentUser), 0, clientId);
				if (VoiceManager.Instance.PlaybackMuted)
				{
					OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1250), 0, 0);
				}
				// Each user is copied into a new event record, so the array is a snapshot of the
				// list at this moment.
				VoiceUserEventData[] users = VoiceManager.Instance.Users.Select(VoicePlugin.CreateUserEventData).ToArray();
				OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1304), users, 0, clientId);
			}

			private static void OnJoinSessionStatusUpdate(object sender, VoiceStatusEventArgs e)
			{
				VoicePlugin.SendJoinStatus(e.Status);
			}

			/// <summary>
			/// The status is sent as its enum name rather than as a number.
			/// </summary>
			private static void SendJoinStatus(VoiceManagerStatus status)
			{
				OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1360), status.ToString(), 0, 0);
			}

			/// <summary>
			/// The body is handed to TaskEx.TryRun, and nothing is sent unless VoiceManager's State
			/// is Connected when the body runs.
			/// </summary>
			private static void OnUsersCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
			{
				TaskEx.TryRun(delegate
				{
					if (VoiceManager.Instance.State != VoiceManagerState.Connected)
					{
						return;
					}
					// An item-property change is reported as this collection event type. Only the
					// changed user's record is sent, and the code returns without the add and
					// remove handling.
					ItemPropertyChangedEventArgs itemPropertyChangedEventArgs = e as ItemPropertyChangedEventArgs;
					if (itemPropertyChangedEventArgs != null)
					{
						OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(4032), VoicePlugin.CreateUserEventData((VoiceUser)itemPropertyChangedEventArgs.Sender), 0, 0);
						return;
					}
					// A Reset, or an event with neither old nor new items, resends the whole user
					// list. An empty list sends nothing.
					if (e.Action == NotifyCollectionChangedAction.Reset || (e.OldItems == null && e.NewItems == null))
					{
						VoiceUserEventData[] users = VoiceManager.Instance.Users.Select(VoicePlugin.CreateUserEventData).ToArray();
						if (users.Length != 0)
						{
							OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1304), users, 0, 0);
						}
						return;
					}
					// Removals are sent before additions, so a Replace produces one removal event
					// and one addition event for each item.
					if (e.OldItems != null && e.OldItems.Count > 0)
					{
						foreach (VoiceUser oldUser in e.OldItems.Cast<VoiceUser>())
						{
							OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(4292), VoicePlugin.CreateUserEventData(oldUser), 0, 0);
						}
					}
					if (e.NewItems != null && e.NewItems.Count > 0)
					{
						foreach (VoiceUser newUser in e.NewItems.Cast<VoiceUser>())
						{
							OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(4334), VoicePlugin.CreateUserEventData(newUser), 0, 0);
						}
					}
				}, null, null);
			}

			/// <summary>
			/// When the event names a client, the invite URL goes only to that client through a
			/// string event. Otherwise it is broadcast. In both cases a null URL becomes an empty
			/// string.
			/// </summary>
			private void OnOverlayClientConnected(object sender, OverlayClientEventArgs e)
			{
				if (e.Client != null)
				{
					e.Client.TriggerStringEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1098), VoiceManager.Instance.InviteUrl ?? "");
					return;
				}
				OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1098), VoiceManager.Instance.InviteUrl ?? "", 0, 0);
			}

			/// <summary>
			/// Dispatches one overlay command by comparing its name. The handled flag starts true
			/// and is cleared only by an argument that fails to parse or by an unrecognized name;
			/// either case logs the command and argument as a warning. Exceptions are logged with
			/// the same details.
			/// </summary>
			private void OnOverlayCommand(int clientId, string command, string argument)
			{
				try
				{
					bool handled = true;
					if (command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1412))
					{
						// A state query gets the full voice state when connected, or a disconnect
						// event otherwise, and both are sent to the client that asked.
						if (VoiceManager.Instance.IsConnected)
						{
							VoicePlugin.SendVoiceState(clientId);
						}
						else
						{
							OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1156), 0, clientId);
						}
					}
					else if (command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1460))
					{
						VoicePlugin.ToggleMuteSound();
					}
					else if (command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1514))
					{
						int callArgument;
						// The argument must parse as an integer. For example, "12" starts an ad
						// hoc call with 12, while "abc" logs a warning and marks the command
						// unhandled.
						if (int.TryParse(argument, out callArgument))
						{
							Laguna.Voice.RaiseStartAdHocCall(callArgument);
						}
						else
						{
							Logger.Warn(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(2452), null);
							handled = false;
						}
					}
					else if (command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1566))
					{
						string url = VoiceManager.Instance.GetUrlFromClipboard();
						Logger.Debug(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(2510) + url, null);
						// An empty clipboard or one with no URL does nothing. A URL found there is
						// first sent back to the overlay and then used to attempt a join.
						if (!string.IsNullOrEmpty(url))
						{
							OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(2536), url, 0, 0);
							Logger.Info(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(2582), null);
							Laguna.Voice.RaiseTryJoinCall(url);
						}
					}
					else if (command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1620))
					{
						Logger.Info(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(2674), null);
						Laguna.Voice.RaiseTryJoinCall(argument);
					}
					else if (command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1668))
					{
						Logger.Info(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(2760), null);
						// Rejoins using the current InviteUrl, which is passed as is even when it
						// is null.
						Laguna.Voice.RaiseTryJoinCall(VoiceManager.Instance.InviteUrl);
					}
					else if (command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1724))
					{
						VoiceManager.Instance.Hangup(false);
					}
					else if (command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1824))
					{
						// The copy is attempted only when an invite URL exists, and the overlay is
						// told whether the clipboard copy succeeded.
						if (VoiceManager.Instance.InviteUrl != null)
						{
							bool copied = VoicePlugin.CopyInviteUrl();
							OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(2854), copied, 0, 0);
						}
					}
					else if (command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1876))
					{
						// Volume queries reply only to the client that asked, while volume changes
						// are announced through Laguna.Voice.
						OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(2912), AudioManager.Instance.RecordingVolumeLevel, 0, clientId);
					}
					else if (command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1924))
					{
						float recordingVolume;
						// Parsing uses the invariant culture, so "0.75" is read as 0.75 on every
						// system locale, while "0,75" fails and the command is marked unhandled.
						if (float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out recordingVolume))
						{
							AudioManager.Instance.RecordingVolumeLevel = recordingVolume;
							Laguna.Voice.RaiseInputDeviceVolumeUpdated(recordingVolume);
						}
						else
						{
							Logger.Warn(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(2954), null);
							handled = false;
						}
					}
					else if (command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1972))
					{
						OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(3016), AudioManager.Instance.PlaybackVolumeLevel, 0, clientId);
					}
					else if (command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(2024))
					{
						float playbackVolume;
						if (float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out playbackVolume))
						{
							AudioManager.Instance.PlaybackVolumeLevel = playbackVolume;
							Laguna.Voice.RaiseOutputDeviceVolumeUpdated(playbackVolume);
						}
						else
						{
							Logger.Warn(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(2954), null);
							handled = false;
						}
					}
					else if (command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(2076))
					{
						// The same voice-event handler serves two command names, which differ only
						// in the boolean passed.
						VoiceManager.Instance.HandleVoiceEvent(argument, true);
					}
					else if (command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(2144))
					{
						VoiceManager.Instance.HandleVoiceEvent(argument, false);
					}
					else
					{
						// These names are accepted without any action, so they do not produce an
						// unknown-command warning.
						handled = command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1774)
							|| command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(2214)
							|| command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(2252)
							|| command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(2286)
							|| command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(2328)
							|| command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(2364)
							|| command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(2402);
					}
					if (!handled)
					{
						Logger.Warn(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(3062) + command + eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(3112) + argument, null);
					}
				}
				catch (Exception ex)
				{
					Logger.Error(ex, eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(3122) + command + eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(3112) + argument);
				}
			}

			/// <summary>
			/// Applies a command to one user in the call. It does nothing if voice is not connected
			/// or if the user ID is not found in the current user list, and both cases log a
			/// warning.
			/// </summary>
			private void OnOverlayUserCommand(int clientId, string command, int userId, string argument)
			{
				try
				{
					if (!VoiceManager.Instance.IsConnected)
					{
						Logger.Warn(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(3180), null);
						return;
					}
					VoiceUser voiceUser = VoiceManager.Instance.Users.Find(u => u.ID == userId);
					if (voiceUser == null)
					{
						Logger.Warn(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(3210) + userId, null);
						return;
					}
					// A mute on the local user counts as the user's own choice, so ProcessMuted
					// records it. A mute on anyone else passes false.
					if (command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(3246))
					{
						if (VoiceManager.Instance.CurrentUser != null && VoiceManager.Instance.CurrentUser.ID == voiceUser.ID)
						{
							Logger.Info(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(3340), null);
							VoicePlugin.ProcessMuted(voiceUser, true);
						}
						else
						{
							Logger.Info(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(3402), new
							{
								DisplayName = voiceUser.DisplayName
							});
							VoicePlugin.ProcessMuted(voiceUser, false);
						}
						return;
					}
					if (command == eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(3288))
					{
						float volume;
						// A volume argument that parses is applied and announced, and then the
						// method returns. A bad value logs a warning and then falls through to the
						// unknown-command warning as well. So does any other command name.
						if (float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out volume))
						{
							voiceUser.Volume = volume;
							Laguna.Voice.RaiseUserVoiceStateChanged(voiceUser);
							return;
						}
						Logger.Warn(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(2954), null);
					}
					Logger.Warn(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(3464) + command + eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(3112) + userId + eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(3112) + argument, null);
				}
				catch (Exception ex)
				{
					Logger.Error(ex, eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(3522) + command + eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(3112) + userId + eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(3112) + argument);
				}
			}

			/// <summary>
			/// Returns whether ClipboardUtility reported a successful copy of the current
			/// InviteUrl.
			/// </summary>
			public static bool CopyInviteUrl()
			{
				return ClipboardUtility.Copy(VoiceManager.Instance.InviteUrl);
			}

			/// <summary>
			/// Handles an automatch reported by the overlay. The session is found by hash and game,
			/// the player count is applied and the session is processed as Matched for the
			/// requesting client.
			/// </summary>
			private void OnAutoMatch(int clientId, AutoMatchArgs e)
			{
				Automatch automatch = Automatch.Lookup(e.Hash, e.GameID);
				automatch.PlayerCount = e.PlayerCount;
				automatch.Process(GameStates.Matched, clientId);
			}

			/// <summary>
			/// Looks up the session by hash with game 0. Accept joins, Create creates and Cancel
			/// cancels. Decline and any other value do nothing. Failures are logged rather than
			/// thrown back to the overlay service.
			/// </summary>
			private void OnAutoMatchUserResponse(int clientId, long hash, AutoMatchResponseChoice choice)
			{
				try
				{
					Automatch automatch = Automatch.Lookup(hash, 0);
					switch (choice)
					{
					case AutoMatchResponseChoice.Accept:
						automatch.Join(true);
						break;
					case AutoMatchResponseChoice.Create:
						automatch.Create();
						break;
					case AutoMatchResponseChoice.Cancel:
						automatch.Cancel();
						break;
					case AutoMatchResponseChoice.Decline:
						break;
					}
				}
				catch (Exception ex)
				{
					Logger.Error(ex, eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(3588), null);
				}
			}

			public void DoPeriodicTasks()
			{
				VoiceManager.Instance.DoPeriodicTasks();
			}

			/// <summary>
			/// Toggles only when playback is muted, so it can unmute but never mute.
			/// </summary>
			public static void UnMuteSound()
			{
				if (VoiceManager.Instance.PlaybackMuted)
				{
					VoicePlugin.ToggleMuteSound();
				}
			}

			/// <summary>
			/// Flips playback mute, announces it, and then brings the local user's mic mute into
			/// line with it. Muting sound also mutes an unmuted user, and unmuting sound unmutes a
			/// muted user. For example, if sound is on and the mic is live, the toggle mutes sound
			/// and then ProcessMuted mutes the mic. It does not call back here, because the user is
			/// now muted.
			/// </summary>
			public static void ToggleMuteSound()
			{
				VoiceManager.Instance.PlaybackMuted = !VoiceManager.Instance.PlaybackMuted;
				Laguna.Voice.RaiseToggleMuteSound(VoiceManager.Instance.PlaybackMuted);
				// Without a current user there is no mic state to align, so only the playback flag
				// and its announcement change.
				if (VoiceManager.Instance.CurrentUser == null)
				{
					return;
				}
				if (VoiceManager.Instance.PlaybackMuted)
				{
					if (!VoiceManager.Instance.CurrentUser.IsMuted)
					{
						Logger.Info(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(3690), null);
						VoicePlugin.ProcessMuted(VoiceManager.Instance.CurrentUser, false);
					}
					OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(1250), 0, 0);
				}
				else
				{
					if (VoiceManager.Instance.CurrentUser.IsMuted)
					{
						Logger.Info(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(3816), null);
						VoicePlugin.ProcessMuted(VoiceManager.Instance.CurrentUser, false);
					}
					OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(3922), 0, 0);
				}
				Logger.Info(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(3978) + VoiceManager.Instance.PlaybackMuted.ToString(), null);
			}

			public static bool LastDisconnectWasUnexpected
			{
				get
				{
					return VoiceManager.Instance.LastDisconnectWasUnexpected;
				}
			}

			/// <summary>
			/// Flips the user's mute state rather than setting it, so callers pass a user whose
			/// state should change. Unmuting the local user also unmutes playback through
			/// UnMuteSound. Only a true userChoice records the new state in mutedByUser. Failures
			/// are logged as warnings.
			/// </summary>
			public static void ProcessMuted(VoiceUser user, bool userChoice = false)
			{
				try
				{
					user.IsMuted = !user.IsMuted;
					if (VoiceManager.Instance.CurrentUser == user && !user.IsMuted)
					{
						VoicePlugin.UnMuteSound();
					}
					Laguna.Voice.RaiseUserVoiceStateChanged(user);
					if (userChoice)
					{
						VoicePlugin.mutedByUser = user.IsMuted;
					}
					OverlayManager.Instance.TriggerEvent(eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(4032), VoicePlugin.CreateUserEventData(user), 0, 0);
				}
				catch (Exception ex)
				{
					Logger.Warn(ex, eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(4080));
				}
			}

			/// <summary>
			/// Copies the user's fields at the moment of the call into a new overlay event record.
			/// Later changes to the user are not reflected in it.
			/// </summary>
			private static VoiceUserEventData CreateUserEventData(VoiceUser user)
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
					Volume = user.Volume
				};
			}

			/// <summary>
			/// Each disposal has its own try block, so AudioManager is disposed even when
			/// VoiceManager disposal throws. VoiceManager always goes first.
			/// </summary>
			public void Dispose()
			{
				try
				{
					VoiceManager.Instance.Dispose();
				}
				catch (Exception ex)
				{
					Logger.Error(ex, eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(4124));
				}
				try
				{
					AudioManager.Instance.Dispose();
				}
				catch (Exception ex)
				{
					Logger.Error(ex, eXGTslohqH2AHDGWLn.D0rdBR3VMUbr42XTvK.mmrHv9810(4208));
				}
			}

			/// <summary>
			/// Bootstraps the application as soon as MEF builds the plugin, before any of
			/// Initialize, Load or the other members run.
			/// </summary>
			public VoicePlugin()
			{
				AppBootstrapper.Initialize();
			}

			private bool isInitialized;

			/// <summary>
			/// Set to true whenever a protocol link arrives.
			/// </summary>
			private bool joinRequested;

			private bool isLoaded;

			/// <summary>
			/// Holds the last player data any game reported. It is not cleared when a call ends,
			/// and it is reused for automatch name and avatar.
			/// </summary>
			private PlayerData player;

			/// <summary>
			/// Static, so it is shared by every plugin instance. It holds the last mute state set
			/// by a toggle the user chose.
			/// </summary>
			private static bool mutedByUser;
		}
}
