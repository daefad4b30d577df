/*
 * Stand-in for the host client's application layer: its title, the link commands, the localized
 * settings entry, the settings base, the plug-in contract and manager, and the clipboard. Settings
 * requests and command registrations are reported through events; the clipboard is a text field.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Curse.Common.Base;
using Curse.Logging;

namespace Curse.Radium
{
	public static class RadiumApp
	{
		/// <summary>The running program's name.</summary>
		public static string ApplicationTitle => Assembly.GetEntryAssembly()?.GetName().Name;
	}

	public static class CommandProcessor
	{
		private static Dictionary<string, Action<string, bool>> commands;

		public static event Action<string> Registered;

		/// <summary>replace: false keeps a handler that is already registered under the name.</summary>
		public static void Register(string name, Action<string, bool> handler, bool replace)
		{
			commands ??= new Dictionary<string, Action<string, bool>>();
			if (!replace && commands.ContainsKey(name))
			{
				return;
			}
			commands[name] = handler;
			Registered?.Invoke(name);
		}

		/// <summary>
		/// Runs the command registered under the name with the argument, as an opened link does.
		/// The handler gets false: the link came while the client runs, not on its command line.
		/// Returns false when no command has that name.
		/// </summary>
		public static bool Run(string name, string argument)
		{
			if (commands == null || !commands.TryGetValue(name, out Action<string, bool> handler))
			{
				return false;
			}
			handler(argument, false);
			return true;
		}
	}
}

namespace Curse.Radium.Localization
{
	/// <summary>Localized texts; the stand-in returns each entry's key.</summary>
	public static class L
	{
		public static string Settings_Voice => nameof(Settings_Voice);
	}
}

namespace Curse.Radium.Settings
{
	public abstract class BaseSettings<T> : BaseSingleton<T> where T : BaseSettings<T>, new()
	{
		/// <summary>The stand-in has no settings store: it logs that the settings were read again.</summary>
		public void Reload()
		{
			Logger.Debug("Settings reloaded", new { Settings = typeof(T).Name });
		}
	}

	public class VoiceSettings : BaseSettings<VoiceSettings>
	{
	}
}

namespace Curse.Radium.Plugins
{
	/// <summary>What the host calls on every plug-in it finds.</summary>
	public interface IRadiumPlugin
	{
		bool IsInitialized { get; }

		bool IsLoaded { get; }

		void Initialize();

		void Load();

		void DoPeriodicTasks();
	}

	public class PluginManager : BaseSingleton<PluginManager>
	{
		public event EventHandler ApplicationUpdate;

		/// <summary>Raised with the settings entry and its argument for each request to show settings.</summary>
		public event Action<string, object> SettingsShown;

		public void ShowSettings(string entry, object argument)
		{
			SettingsShown?.Invoke(entry, argument);
		}

		/// <summary>The host found an application update and is about to install it.</summary>
		public void NotifyApplicationUpdate()
		{
			ApplicationUpdate?.Invoke(this, EventArgs.Empty);
		}
	}
}

namespace Curse.Radium.Utilities
{
	public static class ClipboardUtility
	{
		/// <summary>The clipboard's text.</summary>
		public static string Text { get; set; }

		/// <summary>Puts the text on the clipboard; false when there is no text.</summary>
		public static bool Copy(string text)
		{
			if (text == null)
			{
				return false;
			}
			Text = text;
			return true;
		}
	}
}

namespace Curse.Radium.Collections
{
	/// <summary>A change of one item's property, reported through the collection.</summary>
	public class ItemPropertyChangedEventArgs : NotifyCollectionChangedEventArgs
	{
		public ItemPropertyChangedEventArgs(object sender) : base(NotifyCollectionChangedAction.Reset)
		{
			Sender = sender;
		}

		public object Sender { get; }
	}

	/// <summary>An observable collection that also reports its items' property changes.</summary>
	public class ObservableItemCollection<T> : ObservableCollection<T> where T : class, INotifyPropertyChanged
	{
		public T Find(Predicate<T> match)
		{
			return this.FirstOrDefault(item => match(item));
		}

		/// <summary>Replaces the whole content at once, reported as one Reset.</summary>
		public void Reset(IEnumerable<T> items)
		{
			CheckReentrancy();
			Unhook();
			Items.Clear();
			foreach (T item in items)
			{
				item.PropertyChanged += OnItemPropertyChanged;
				Items.Add(item);
			}
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		protected override void InsertItem(int index, T item)
		{
			item.PropertyChanged += OnItemPropertyChanged;
			base.InsertItem(index, item);
		}

		protected override void SetItem(int index, T item)
		{
			this[index].PropertyChanged -= OnItemPropertyChanged;
			item.PropertyChanged += OnItemPropertyChanged;
			base.SetItem(index, item);
		}

		protected override void RemoveItem(int index)
		{
			this[index].PropertyChanged -= OnItemPropertyChanged;
			base.RemoveItem(index);
		}

		protected override void ClearItems()
		{
			Unhook();
			base.ClearItems();
		}

		private void Unhook()
		{
			foreach (T item in Items)
			{
				item.PropertyChanged -= OnItemPropertyChanged;
			}
		}

		private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			OnCollectionChanged(new ItemPropertyChangedEventArgs(sender));
		}
	}
}
