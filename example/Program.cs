/*
 * Does the host's part for the voice plug-in: composes it through MEF, calls Initialize and Load,
 * then turns each typed line into one host event or call (the lines are listed in the README) and
 * prints what comes back: overlay events, string events to one client, UI requests, settings
 * requests, registrations and log lines. DoPeriodicTasks runs after each line, Dispose at the end
 * of input. The first argument, when given, is the stored voice activation level.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Curse.Common;
using Curse.Logging;
using Curse.Radium;
using Curse.Radium.Desktop;
using Curse.Radium.Desktop.Models.Keybind;
using Curse.Radium.Overlay;
using Curse.Radium.Overlay.GameCommands;
using Curse.Radium.Overlay.Hooking;
using Curse.Radium.Overlay.Networking;
using Curse.Radium.Plugins;
using Curse.Radium.Utilities;
using Curse.Radium.Voice;
using Curse.Radium.Voice.Audio;
using CurseClient.Plugins.NorsaRex;

namespace Example
{
	internal static class Program
	{
		private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };

		/// <summary>
		/// Reads commands from standard input until it ends, so input can come from a keyboard or a
		/// piped script; each line produces its own output before the next one is read.
		/// </summary>
		private static void Main(string[] args)
		{
			if (args.Length > 0)
			{
				// The invariant culture makes "0.05" parse with a dot whatever the machine's
				// locale is. The level is set before the plug-in is composed, so Initialize and
				// Load already see it.
				AudioManager.Instance.VoiceActivationLevel = float.Parse(args[0], CultureInfo.InvariantCulture);
			}
			// The handlers are attached before composition so that events and log lines raised
			// during Initialize and Load are printed as well.
			PrintHostEvents();
			CompositionContainer container = new CompositionContainer(new AssemblyCatalog(typeof(VoicePlugin).Assembly));
			// Single throws unless the plug-in's assembly exports exactly one IRadiumPlugin.
			IRadiumPlugin plugin = container.GetExportedValues<IRadiumPlugin>().Single();
			plugin.Initialize();
			plugin.Load();
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				if (line.Trim().Length == 0)
				{
					continue;
				}
				// A failing line is printed as an error, and reading goes on. DoPeriodicTasks
				// still runs after a failed line.
				try
				{
					Run(plugin, line.Trim());
				}
				catch (Exception ex)
				{
					Console.WriteLine("error: " + line.Trim() + ": " + ex.Message);
				}
				plugin.DoPeriodicTasks();
			}
			((IDisposable)plugin).Dispose();
			// Prints the state left after Dispose, so the output shows whether the call was hung
			// up and the audio released.
			Console.WriteLine("disposed: voice connected " + VoiceManager.Instance.IsConnected + ", audio disposed " + AudioManager.Instance.IsDisposed + ", periodic tasks " + VoiceManager.Instance.PeriodicTaskRuns);
		}

		private static void PrintHostEvents()
		{
			// Each handler prints one line, starting with a tag that names its source. Null data
			// is left out instead of being printed as JSON null.
			OverlayManager.Instance.EventTriggered += e => Console.WriteLine("overlay " + e.Name + " game=" + e.GameID + " client=" + e.ClientID + (e.Data == null ? "" : " " + ToJson(e.Data)));
			OverlayClient.StringEventTriggered += (client, name, text) => Console.WriteLine("client " + client.ID + " " + name + " " + ToJson(text));
			Laguna.Raised += (name, arguments) => Console.WriteLine("laguna " + name + string.Concat(arguments.Select(a => " " + ToJson(a))));
			PluginManager.Instance.SettingsShown += (entry, argument) => Console.WriteLine("settings " + entry + " " + ToJson(argument));
			ProtocolHandler.Registered += (scheme, title, path, arguments) => Console.WriteLine("protocol " + scheme + " " + title + " " + path + " " + ToJson(arguments));
			CommandProcessor.Registered += name => Console.WriteLine("command " + name);
			Logger.Logged += e => Console.WriteLine(e.Level.ToLowerInvariant() + " " + e.Message + (e.Data == null ? "" : " " + ToJson(e.Data)) + (e.Exception == null ? "" : " " + e.Exception.GetType().Name + ": " + e.Exception.Message));
		}

		private static string ToJson(object value)
		{
			return JsonSerializer.Serialize(value, JsonOptions);
		}

		private static void Run(IRadiumPlugin plugin, string line)
		{
			// The first word picks the command, and the rest stays whole. For example, "connect 5
			// Jo Ann" gives the words "connect" and "5 Jo Ann"; Split(rest, 2) then yields "5" and
			// "Jo Ann".
			string[] words = line.Split(' ', 2);
			string rest = words.Length > 1 ? words[1] : "";
			string[] a;
			VoiceManager voice = VoiceManager.Instance;
			OverlayService overlay = OverlayManager.Instance.Service;
			switch (words[0])
			{
			case "link":
				a = Split(rest, 2);
				// The link argument is optional. "link join" passes null, and an unregistered name
				// throws so the line is printed as an error.
				if (!CommandProcessor.Run(a[0], Optional(a, 1)))
				{
					throw new ArgumentException("no link command is registered under " + a[0]);
				}
				break;
			case "update":
				PluginManager.Instance.NotifyApplicationUpdate();
				break;
			case "watch":
				ProcessManager.Instance.Watching.Add(new ProcessEventArgs { Config = new ProcessConfig { GameID = Int(rest) } });
				break;
			case "game":
				a = Split(rest, 2);
				// The second part is JSON read with JsonOptions, so GameState may be written by
				// its enum name.
				GameCommandEventArgs<GameCommand>.Receive(new GameCommandEventArgs<GameCommand> { GameID = Int(a[0]), Command = JsonSerializer.Deserialize<GameCommand>(a[1], JsonOptions) });
				break;
			case "client":
				// A bare "client" connects a null client.
				overlay.Connect(rest.Length == 0 ? null : new OverlayClient(Int(rest)));
				break;
			case "overlay":
				a = Split(rest, 3);
				overlay.ReceiveCommand(Int(a[0]), a[1], Optional(a, 2));
				break;
			case "user":
				a = Split(rest, 4);
				overlay.ReceiveUserCommand(Int(a[0]), a[1], Int(a[2]), Optional(a, 3));
				break;
			case "automatch":
				a = Split(rest, 4);
				// The parts are the client ID, game ID, hash and player count, in that order.
				overlay.ReceiveAutoMatch(Int(a[0]), new AutoMatchArgs { GameID = Int(a[1]), Hash = long.Parse(a[2], CultureInfo.InvariantCulture), PlayerCount = Int(a[3]) });
				break;
			case "respond":
				a = Split(rest, 3);
				// Parsing ignores case, so "accept" and "Accept" both give
				// AutoMatchResponseChoice.Accept.
				overlay.ReceiveAutoMatchUserResponse(Int(a[0]), long.Parse(a[1], CultureInfo.InvariantCulture), Enum.Parse<AutoMatchResponseChoice>(a[2], true));
				break;
			case "connect":
				a = Split(rest, 2);
				voice.Connect(new VoiceUser { ID = Int(a[0]), DisplayName = a[1] });
				break;
			case "joined":
				a = Split(rest, 2);
				voice.Users.Add(new VoiceUser { ID = Int(a[0]), DisplayName = a[1] });
				break;
			case "left":
				voice.RemoveUser(Int(rest));
				break;
			case "disconnect":
				// Passing true marks the drop as unexpected. VoiceManager ignores it when no call
				// is up.
				voice.Hangup(true);
				break;
			case "status":
				voice.ReportJoinStatus(Enum.Parse<VoiceManagerStatus>(rest, true));
				break;
			case "invite":
				// A null announce raises PropertyChanged for the invite URL.
				voice.SetInviteUrl(rest, null);
				break;
			case "threshold":
				// This line always reports the threshold as reached; there is no way to report
				// falling below it.
				voice.ReportThreshold(true);
				break;
			case "bind":
				a = Split(rest, 2);
				// Everything after the keybind ID becomes a single binding's native input string,
				// spaces included.
				InputManager.Instance.ActiveKeybinds.Add(new LagunaKeybind { KeybindID = Int(a[0]), Binding = { new LagunaInputEventConfig { NativeInputString = a[1] } } });
				break;
			case "mutespeaker":
				voice.RequestMuteSpeaker();
				break;
			case "muteuser":
				a = Split(rest, 2);
				// The user must already be in the call, either as the connecting user or added by
				// "joined". bool.Parse accepts "true" or "false" in any case.
				voice.RequestMuteUser(voice.Users.Find(u => u.ID == Int(a[0])) ?? throw new ArgumentException("no user " + a[0] + " in the call"), bool.Parse(a[1]));
				break;
			case "clipboard":
				ClipboardUtility.Text = rest;
				break;
			case "options":
				VoicePlugin.ShowOptions();
				break;
			case "togglesound":
				VoicePlugin.ToggleMuteSound();
				break;
			case "copy":
				Console.WriteLine("copied " + VoicePlugin.CopyInviteUrl());
				break;
			case "busy":
				// The cast throws if the exported plug-in is not a VoicePlugin, and that is
				// printed as an error.
				Console.WriteLine("busy " + ((VoicePlugin)plugin).IsBusy);
				break;
			default:
				throw new ArgumentException("unknown line");
			}
		}

		private static string[] Split(string text, int count)
		{
			// Repeated spaces between parts are dropped. The last of count parts keeps the
			// remainder of the text, inner spaces included, so names with spaces survive.
			return text.Split(' ', count, StringSplitOptions.RemoveEmptyEntries);
		}

		private static string Optional(string[] parts, int index)
		{
			// Returns null for an absent trailing part, which the plug-in receives as "no
			// argument".
			return parts.Length > index ? parts[index] : null;
		}

		private static int Int(string text)
		{
			// Uses the invariant culture so parsing of IDs, like the activation level, does not
			// depend on the locale.
			return int.Parse(text, CultureInfo.InvariantCulture);
		}
	}
}
