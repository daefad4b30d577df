/*
 * Joins the plug-in as the host does (MEF, Initialize, Load) and records what the stand-ins
 * observe. The stand-ins keep static state, so every test starts from a clean host and the tests
 * run one after another.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Reflection;
using Curse.Common;
using Curse.Common.Base;
using Curse.Logging;
using Curse.Radium;
using Curse.Radium.Desktop;
using Curse.Radium.Overlay;
using Curse.Radium.Overlay.GameCommands;
using Curse.Radium.Overlay.Hooking;
using Curse.Radium.Overlay.Networking;
using Curse.Radium.Plugins;
using Curse.Radium.Voice;
using CurseClient.Plugins.NorsaRex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoicePluginTests
{
	public abstract class HostTest
	{
		/// <summary>
		/// Every overlay event raised through OverlayManager, in order; Names projects their names.
		/// </summary>
		protected readonly List<OverlayEvent> Overlay = new List<OverlayEvent>();
		/// <summary>
		/// Every logger entry; Warnings keeps the messages with level "Warn".
		/// </summary>
		protected readonly List<LogEntry> Logs = new List<LogEntry>();
		/// <summary>
		/// Each Laguna raise as its name plus its argument array.
		/// </summary>
		protected readonly List<(string Name, object[] Arguments)> Raises = new List<(string, object[])>();
		/// <summary>
		/// String events sent to a single overlay client, recorded with that client's ID.
		/// </summary>
		protected readonly List<(int Client, string Name, string Text)> ClientEvents = new List<(int, string, string)>();
		/// <summary>
		/// Settings, Protocols and Commands are not emptied by Clear, so they hold everything
		/// recorded since the host was reset.
		/// </summary>
		protected readonly List<string> Settings = new List<string>();
		protected readonly List<string> Protocols = new List<string>();
		protected readonly List<string> Commands = new List<string>();

		protected HostTest()
		{
			// Runs before the subscriptions below, because it nulls static fields, which can hold
			// singleton instances and static event handlers.
			ResetHost();
			OverlayManager.Instance.EventTriggered += Overlay.Add;
			Logger.Logged += Logs.Add;
			Laguna.Raised += (name, arguments) => Raises.Add((name, arguments));
			OverlayClient.StringEventTriggered += (client, name, text) => ClientEvents.Add((client.ID, name, text));
			PluginManager.Instance.SettingsShown += (entry, argument) => Settings.Add(entry);
			ProtocolHandler.Registered += (scheme, title, path, arguments) => Protocols.Add(scheme);
			CommandProcessor.Registered += Commands.Add;
		}

		protected static VoiceManager Voice => VoiceManager.Instance;

		protected static OverlayService Service => OverlayManager.Instance.Service;

		protected string[] Names => Overlay.Select(e => e.Name).ToArray();

		protected string[] Warnings => Logs.Where(l => l.Level == "Warn").Select(l => l.Message).ToArray();

		/// <summary>Composes the plug-in through MEF as the host does, then calls Initialize and Load.</summary>
		protected VoicePlugin Start(bool keepRecords = false)
		{
			CompositionContainer container = new CompositionContainer(new AssemblyCatalog(typeof(VoicePlugin).Assembly));
			// Single throws unless the assembly exports exactly one IRadiumPlugin.
			IRadiumPlugin plugin = container.GetExportedValues<IRadiumPlugin>().Single();
			plugin.Initialize();
			plugin.Load();
			// keepRecords lets a test assert on what Initialize and Load themselves recorded.
			if (!keepRecords)
			{
				Clear();
			}
			return (VoicePlugin)plugin;
		}

		protected static void Watch(int gameId)
		{
			// Appends to the shared watch list, so the first Watch in a test becomes Watching[0].
			ProcessManager.Instance.Watching.Add(new ProcessEventArgs { Config = new ProcessConfig { GameID = gameId } });
		}

		protected static void Game(int gameId, GameCommand command)
		{
			// Goes through the static Receive of the closed generic type, whose static fields are
			// also reset with the singletons.
			GameCommandEventArgs<GameCommand>.Receive(new GameCommandEventArgs<GameCommand> { GameID = gameId, Command = command });
		}

		protected static VoiceUser Connect(int id, string name)
		{
			VoiceUser user = new VoiceUser { ID = id, DisplayName = name };
			// The returned user is the object handed to Connect, so tests can later check its mute
			// state and volume.
			Voice.Connect(user);
			return user;
		}

		/// <summary>The overlay reports an auto-match for the game and the user accepts it.</summary>
		protected static void JoinAutoMatch(int gameId, long hash)
		{
			Service.ReceiveAutoMatch(1, new AutoMatchArgs { Hash = hash, GameID = gameId, PlayerCount = 2 });
			Service.ReceiveAutoMatchUserResponse(1, hash, AutoMatchResponseChoice.Accept);
		}

		protected void Clear()
		{
			Overlay.Clear();
			Logs.Clear();
			Raises.Clear();
			ClientEvents.Clear();
		}

		/// <summary>Puts every static field of the stand-ins back to its default, so each singleton is made anew.</summary>
		private static void ResetHost()
		{
			// The assembly scan below skips open generics, so the closed forms whose statics must
			// be reset are listed here by hand.
			Type[] closedGenerics =
			{
				typeof(BaseSingleton<VoiceManager>), typeof(BaseSingleton<PluginManager>), typeof(BaseSingleton<ProcessManager>),
				typeof(BaseSingleton<GameBehaviorManager>), typeof(BaseSingleton<Curse.Radium.Desktop.InputManager>),
				typeof(BaseSingleton<Curse.Radium.Settings.VoiceSettings>), typeof(GameCommandEventArgs<GameCommand>)
			};
			// Types that still contain generic parameters are left out, because reflection cannot
			// read or write their static fields.
			IEnumerable<Type> types = typeof(VoiceManager).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters).Concat(closedGenerics);
			// DeclaredOnly limits each type to the fields it declares itself.
			foreach (FieldInfo field in types.SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)))
			{
				// Constants cannot be written, and readonly statics are left as they were
				// initialized.
				if (!field.IsLiteral && !field.IsInitOnly)
				{
					// For a value-type field, SetValue with null stores that type's default value.
					field.SetValue(null, null);
				}
			}
		}
	}
}
