using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Pelmeto.MarkDownTools.App.Ui {

	// The shortcuts: how each modifiable id invokes its command, plus the
	// fixed ones the window routes itself.
	public static class ShortcutList {

		// The invocation behind a modifiable binding.
		public static (ICommand Command, object? Parameter) CommandOf(MainViewModel vm, string id) => id switch {
			"open" => (vm.BrowseFileCommand, null),
			"openFolder" => (vm.BrowseFolderCommand, null),
			"save" => (vm.SaveCommand, null),
			"saveAs" => (vm.SaveAsCommand, null),
			"close" => (vm.CloseDocumentCommand, null),
			"rename" => (vm.RenameCommand, null),
			"openEditor" => (vm.OpenInEditorCommand, null),
			"refresh" => (vm.RefreshCommand, null),
			"search" => (vm.SearchCommand, null),
			"replace" => (vm.ReplaceCommand, null),
			"aiPrompt" => (vm.AiPromptCommand, null),
			"bold" or "boldItalic" or "italic" or "normal" or "underline" or "highlight" or "strikethrough" => (vm.FormatTextCommand, id),
			"nextDocument" => (vm.NextDocumentCommand, null),
			"previousDocument" => (vm.PreviousDocumentCommand, null),
			"back" => (vm.GoBackCommand, null),
			"forward" => (vm.GoForwardCommand, null),
			_ => throw new ArgumentOutOfRangeException(nameof(id), id, null),
		};

		// The category a modifiable shortcut is filed under.
		public static string GroupKey(string group) => group switch {
			"file" => "Sc_GroupFile",
			"edit" => "Sc_GroupEdit",
			"format" => "Sc_GroupFormat",
			"navigation" => "Sc_GroupNavigation",
			_ => "Sc_GroupView",
		};

		// The key of a binding's name - shared by every shortcut id.
		public static string DescriptionKey(string id) => "Sc_" + char.ToUpperInvariant(id[0]) + id[1..];

		/// <summary>
		/// Returns null for text that won't parse, so the caller can skip that binding and keep the
		/// rest.
		/// </summary>
		public static KeyBinding? Binding(string gesture, ICommand command, object? parameter) {
			var keys = Parse(gesture);
			if (keys is null)
				return null;
			return new KeyBinding { Command = command, CommandParameter = parameter, Key = keys.Value.Key, Modifiers = keys.Value.Modifiers };
		}

		// "Ctrl+S" to the pair KeyBinding works with.
		public static (Key Key, ModifierKeys Modifiers)? Parse(string gesture) {
			// A null from Normalize means the text is no gesture, and it maps to no binding.
			var normalized = Core.Settings.Shortcuts.Normalize(gesture);
			if (normalized is null)
				return null;
			var parts = normalized.Split('+');
			var modifiers = ModifierKeys.None;
			// Every part before the last is a modifier. Any name other than Ctrl or Shift is taken
			// as Alt, so this relies on Normalize passing only those three.
			foreach (var modifier in parts[..^1])
				modifiers |= modifier switch {
					"Ctrl" => ModifierKeys.Control,
					"Shift" => ModifierKeys.Shift,
					_ => ModifierKeys.Alt,
				};
			// Only the part after the last "+" is the key name; it is parsed ignoring case, and a
			// name that fails to parse or gives Key.None leaves the whole gesture as null.
			return Enum.TryParse(parts[^1], true, out Key key) && key != Key.None ? (key, modifiers) : null;
		}

		// A chord captured off the keyboard, in the stored form; null for the
		// modifier and system keys on their own.
		public static string? FromKey(Key key, ModifierKeys modifiers) {
			// A lone modifier, Windows key or IME/dead-key placeholder is not a chord by itself,
			// so capture keeps waiting for a real key.
			if (key is Key.None or Key.LWin or Key.RWin or Key.System or Key.LeftCtrl or Key.RightCtrl
					or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.ImeProcessed or Key.DeadCharProcessed)
				return null;
			// The keys that share a value with another name get one fixed spelling.
			var name = key switch {
				Key.PageUp => "PageUp",
				Key.Enter => "Enter",
				Key.Next => "Next",
				_ => key.ToString(),
			};
			// The modifiers are written in the order Ctrl, Shift, Alt and then passed through
			// Normalize, so a captured chord comes out in the same form as one typed in and read
			// back. Ctrl+Shift+S, for example, gives "Ctrl+Shift+S".
			return Core.Settings.Shortcuts.Normalize((modifiers.HasFlag(ModifierKeys.Control) ? "Ctrl+" : "") + (modifiers.HasFlag(ModifierKeys.Shift) ? "Shift+" : "") + (modifiers.HasFlag(ModifierKeys.Alt) ? "Alt+" : "") + name);
		}

		// A key as people read it - the named keys in the UI language when
		// localized, the others with their long names made short.
		static string KeyText(string key, bool localized) {
			// Translation wins over the short names below. "Next" becomes Key_PageDown when
			// localized and falls back to "PageDown" when not.
			if (localized && LocalizedKeys.TryGetValue(key, out var translated))
				return Loc.T(translated);
			return key switch {
				"OemPlus" => "+",
				"OemMinus" => "-",
				"Add" => "Num +",
				"Subtract" => "Num -",
				"Next" => "PageDown",
				"Escape" => "Esc",
				"OemPeriod" => ".",
				"OemComma" => ",",
				_ when key.Length == 2 && key[0] == 'D' && char.IsDigit(key[1]) => key[1..],
				_ when key.StartsWith("NumPad", StringComparison.Ordinal) => "Num " + key[6..],
				_ => key,
			};
		}

		// Gestures as text: keys joined with "+", gestures with commas.
		public static string Display(IEnumerable<string> gestures, bool localized = true) => string.Join(", ", gestures.Select(g => string.Join("+", g.Split('+').Select(k => KeyText(k, localized)))));
		/// <summary>
		/// The stored list separates gestures with "|". "Ctrl+OemPlus|Ctrl+Add" is shown as
		/// "Ctrl++, Ctrl+Num +".
		/// </summary>
		public static string Display(string gestures, bool localized = true) => Display(gestures.Split('|'), localized);

		// The keys the window routes itself.
		public static readonly IReadOnlyList<(string Group, string Action, string Gestures)> Fixed = [
			("edit", "Sc_Undo", "Ctrl+Z"),
			("edit", "Sc_Redo", "Ctrl+Y"),
			("edit", "Sc_Cut", "Ctrl+X"),
			("edit", "Sc_Copy", "Ctrl+C"),
			("edit", "Sc_Paste", "Ctrl+V"),
			("edit", "Sc_SelectAll", "Ctrl+A"),
			("view", "Sc_FullScreen", "F11"),
			("view", "Sc_ZoomIn", "Ctrl+OemPlus|Ctrl+Add"),
			("view", "Sc_ZoomOut", "Ctrl+OemMinus|Ctrl+Subtract"),
			("view", "Sc_ZoomReset", "Ctrl+D0|Ctrl+NumPad0"),
			("view", "Sc_ZoomWheel", "Ctrl+Wheel"),
		];

		// The keys whose names are translated, with their resource keys.
		static readonly Dictionary<string, string> LocalizedKeys = new(StringComparer.Ordinal) {
			["Ctrl"] = "Key_Ctrl",
			["Shift"] = "Key_Shift",
			["Space"] = "Key_Space",
			["PageUp"] = "Key_PageUp",
			["Next"] = "Key_PageDown",
			["Left"] = "Key_Left",
			["Right"] = "Key_Right",
			["Wheel"] = "Key_Wheel",
			["BrowserBack"] = "Key_MouseBack",
			["BrowserForward"] = "Key_MouseForward",
		};
	}

	// One row on the shortcuts page. The gesture list changes as the entry is
	// edited, so it is observable.
	public sealed class ShortcutRow : System.ComponentModel.INotifyPropertyChanged {

		IReadOnlyList<string> _keys;

		public ShortcutRow(string? id, string group, string action, IReadOnlyList<string> keys) {
			Id = id;
			Group = group;
			Action = action;
			_keys = keys;
		}

		// Null for a fixed shortcut, which has no command id behind it.
		public string? Id { get; }

		/// <summary>
		/// Only rows backed by a command id can be rebound. The fixed rows are display only.
		/// </summary>
		public bool Editable => Id is not null;

		public string Group { get; }

		public string Action { get; }

		public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

		void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));

		public IReadOnlyList<string> Keys {
			get => _keys;
			set {
				_keys = value;
				OnChanged();
				// KeysText is computed from Keys, so it has to be raised as well or the page would
				// keep showing the old text.
				OnChanged(nameof(KeysText));
			}
		}

		/// <summary>
		/// An empty list reads as "none". Fixed rows get a marker appended after three spaces.
		/// </summary>
		public string KeysText => Keys.Count == 0 ? Loc.T("Sc_None") : ShortcutList.Display(Keys) + (Editable ? "" : "   " + Loc.T("Sc_FixedMark"));
	}
}
