/*
 * Stand-in for the host's in-game overlay: events sent to overlay clients are reported through
 * events (nothing is drawn in a game), the overlay service lets the host hand on what a client
 * sends, and games' commands and watched processes are kept in memory.
 */
using System;
using System.Collections.Generic;
using Curse.Common.Base;
using Curse.Radium.Overlay.GameCommands;
using Curse.Radium.Overlay.Networking;

namespace Curse.Radium.Overlay
{
	public sealed record OverlayEvent(string Name, object Data, int GameID, int ClientID);

	public class OverlayManager
	{
		private static OverlayManager instance;

		public static OverlayManager Instance => instance ??= new OverlayManager();

		/// <summary>Made by AppBootstrapper; null until the host is bootstrapped.</summary>
		public OverlayService Service { get; internal set; }

		public event Action<OverlayEvent> EventTriggered;

		public void TriggerEvent(string name, object data, int gameId, int clientId)
		{
			EventTriggered?.Invoke(new OverlayEvent(name, data, gameId, clientId));
		}

		public void TriggerEvent(string name, int gameId, int clientId)
		{
			TriggerEvent(name, null, gameId, clientId);
		}
	}

	public class GameBehaviorManager : BaseSingleton<GameBehaviorManager>
	{
		private readonly Dictionary<int, GameBehavior> behaviors = new Dictionary<int, GameBehavior>();

		public GameBehavior this[int gameId]
		{
			get
			{
				if (!behaviors.TryGetValue(gameId, out GameBehavior behavior))
				{
					behaviors[gameId] = behavior = new GameBehavior();
				}
				return behavior;
			}
		}
	}

	public class GameBehavior
	{
		public PlayerData Player { get; private set; }

		public void SetPlayer(PlayerData player)
		{
			Player = player;
		}
	}
}

namespace Curse.Radium.Overlay.Networking
{
	public class OverlayClient
	{
		public OverlayClient(int id)
		{
			ID = id;
		}

		public int ID { get; }

		/// <summary>Raised with the client, the event name and the text sent to that client alone.</summary>
		public static event Action<OverlayClient, string, string> StringEventTriggered;

		public void TriggerStringEvent(string name, string text)
		{
			StringEventTriggered?.Invoke(this, name, text);
		}
	}

	public class OverlayClientEventArgs : EventArgs
	{
		public OverlayClient Client { get; set; }
	}

	public class AutoMatchArgs
	{
		public long Hash { get; set; }

		public int GameID { get; set; }

		public int PlayerCount { get; set; }
	}

	public enum AutoMatchResponseChoice
	{
		Accept,
		Create,
		Cancel,
		Decline
	}

	/// <summary>What overlay clients send; the Receive methods are the host handing it on.</summary>
	public class OverlayService
	{
		public event EventHandler<OverlayClientEventArgs> OnConnect;

		public event Action<int, string, string> OnCommand;

		public event Action<int, string, int, string> OnUserCommand;

		public event Action<int, AutoMatchArgs> OnAutoMatch;

		public event Action<int, long, AutoMatchResponseChoice> OnAutoMatchUserResponse;

		public void Connect(OverlayClient client)
		{
			OnConnect?.Invoke(this, new OverlayClientEventArgs { Client = client });
		}

		public void ReceiveCommand(int clientId, string command, string argument)
		{
			OnCommand?.Invoke(clientId, command, argument);
		}

		public void ReceiveUserCommand(int clientId, string command, int userId, string argument)
		{
			OnUserCommand?.Invoke(clientId, command, userId, argument);
		}

		public void ReceiveAutoMatch(int clientId, AutoMatchArgs args)
		{
			OnAutoMatch?.Invoke(clientId, args);
		}

		public void ReceiveAutoMatchUserResponse(int clientId, long hash, AutoMatchResponseChoice choice)
		{
			OnAutoMatchUserResponse?.Invoke(clientId, hash, choice);
		}
	}
}

namespace Curse.Radium.Overlay.Hooking
{
	public class ProcessManager : BaseSingleton<ProcessManager>
	{
		public List<ProcessEventArgs> Watching { get; } = new List<ProcessEventArgs>();
	}

	public class ProcessEventArgs : EventArgs
	{
		public ProcessConfig Config { get; set; }

		public GameStates GameState { get; set; }
	}

	public class ProcessConfig
	{
		public int GameID { get; set; }
	}
}

namespace Curse.Radium.Overlay.GameCommands
{
	/// <summary>A command a game reported. Commands that arrive before a Received handler wait in a queue.</summary>
	public class GameCommandEventArgs<T> : EventArgs
	{
		private static Queue<GameCommandEventArgs<T>> queue;

		public static event EventHandler<GameCommandEventArgs<T>> Received;

		public T Command { get; set; }

		public int GameID { get; set; }

		public string Path { get; set; }

		/// <summary>A game reports a command: handed to Received, or queued while there is no handler.</summary>
		public static void Receive(GameCommandEventArgs<T> args)
		{
			if (Received == null)
			{
				(queue ??= new Queue<GameCommandEventArgs<T>>()).Enqueue(args);
				return;
			}
			Received(null, args);
		}

		/// <summary>Hands the queued commands, oldest first, to Received once there is a handler.</summary>
		public static void ProcessQueue()
		{
			while (Received != null && queue != null && queue.Count > 0)
			{
				Received(null, queue.Dequeue());
			}
		}
	}

	public class GameCommand
	{
		public PlayerData Player { get; set; }

		/// <summary>User IDs in the order the game shows them.</summary>
		public int[] DisplayOrder { get; set; }

		public GameStates GameState { get; set; }

		public AutomatchData Automatch { get; set; }

		public bool ShouldDisconnect { get; set; }

		public GroupFrameData GroupFrame { get; set; }
	}

	public class PlayerData
	{
		public string DisplayName { get; set; }

		public string AvatarURL { get; set; }
	}

	public class AutomatchData
	{
		public string SessionID { get; set; }

		public int PlayerCount { get; set; }
	}

	/// <summary>Where the game draws its group frame.</summary>
	public class GroupFrameData
	{
		public int X { get; set; }

		public int Y { get; set; }

		public int Width { get; set; }

		public int Height { get; set; }
	}

	public enum GameStates
	{
		Invalid,
		Idle,
		Matched,
		Playing
	}
}
