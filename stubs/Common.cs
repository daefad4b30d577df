/*
 * Stand-in for the host's common library: link protocol registration (recorded through an event,
 * nothing is written to the system), event-argument carriers, the property-change base class,
 * singletons and the task helper.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Curse.Logging;

namespace Curse.Common
{
	public static class ProtocolHandler
	{
		/// <summary>Raised with the scheme, title, executable path and its arguments.</summary>
		public static event Action<string, string, string, string> Registered;

		public static void Register(string scheme, string title, string path, string arguments)
		{
			Registered?.Invoke(scheme, title, path, arguments);
		}
	}

	public class CEventArgs<T> : EventArgs
	{
		public CEventArgs(T value)
		{
			Value = value;
		}

		public T Value { get; }
	}

	public class CEventArgs<T, T2> : CEventArgs<T>
	{
		public CEventArgs(T value, T2 value2) : base(value)
		{
			Value2 = value2;
		}

		public T2 Value2 { get; }
	}
}

namespace Curse.Common.Base
{
	public abstract class BaseClass : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		protected void Set<TValue>(ref TValue field, TValue value, [CallerMemberName] string propertyName = null)
		{
			if (EqualityComparer<TValue>.Default.Equals(field, value))
			{
				return;
			}
			field = value;
			OnPropertyChanged(propertyName);
		}
	}

	/// <summary>One instance per type, made on first use.</summary>
	public abstract class BaseSingleton<T> : BaseClass where T : BaseSingleton<T>, new()
	{
		private static T instance;

		public static T Instance => instance ??= new T();
	}
}

namespace Curse.Common.Extensions
{
	public static class TaskEx
	{
		/// <summary>Runs the action; what it throws is logged as an error with the message and data.</summary>
		public static void TryRun(Action action, string errorMessage = null, object data = null)
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				Logger.Error(ex, errorMessage, data);
			}
		}
	}
}
