/*
 * Stand-in for the host's desktop layer: the UI requests a plug-in raises (each reported through
 * the Raised event with its arguments, no window opens) and the active keybinds.
 */
using System;
using System.Collections.Generic;
using Curse.Common.Base;
using Curse.Radium.Desktop.Models.Keybind;
using Curse.Radium.Voice;

namespace Curse.Radium.Desktop
{
	public static class Laguna
	{
		/// <summary>Raised with the request's name and its arguments.</summary>
		public static event Action<string, object[]> Raised;

		private static void Raise(string name, params object[] arguments)
		{
			Raised?.Invoke(name, arguments);
		}

		public static class Voice
		{
			/// <summary>persist: true when the level is also to be stored in the settings.</summary>
			public static void RaiseVoiceActivationLevelUpdated(float level, bool persist)
			{
				Raise("Voice." + nameof(RaiseVoiceActivationLevelUpdated), level, persist);
			}

			public static void RaiseTryJoinCall(string url)
			{
				Raise("Voice." + nameof(RaiseTryJoinCall), url);
			}

			public static void RaiseStartAdHocCall(int id)
			{
				Raise("Voice." + nameof(RaiseStartAdHocCall), id);
			}

			public static void RaiseInputDeviceVolumeUpdated(float level)
			{
				Raise("Voice." + nameof(RaiseInputDeviceVolumeUpdated), level);
			}

			public static void RaiseOutputDeviceVolumeUpdated(float level)
			{
				Raise("Voice." + nameof(RaiseOutputDeviceVolumeUpdated), level);
			}

			public static void RaiseUserVoiceStateChanged(VoiceUser user)
			{
				Raise("Voice." + nameof(RaiseUserVoiceStateChanged), user);
			}

			public static void RaiseToggleMuteSound(bool muted)
			{
				Raise("Voice." + nameof(RaiseToggleMuteSound), muted);
			}
		}

		public static class Window
		{
			public static void RaiseShowWindow()
			{
				Raise("Window." + nameof(RaiseShowWindow));
			}
		}
	}

	public class InputManager : BaseSingleton<InputManager>
	{
		public List<LagunaKeybind> ActiveKeybinds { get; } = new List<LagunaKeybind>();
	}
}

namespace Curse.Radium.Desktop.Models.Keybind
{
	public class LagunaKeybind
	{
		public int KeybindID { get; set; }

		public List<LagunaInputEventConfig> Binding { get; set; } = new List<LagunaInputEventConfig>();
	}

	public class LagunaInputEventConfig
	{
		public string NativeInputString { get; set; }
	}
}
