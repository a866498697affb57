// Stands in for the vendor library's QuaneniaSoftware.WinUICore.Commands (written from their callers in the syntax-editor control).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using QuaneniaSoftware.WinUICore.Input;

namespace QuaneniaSoftware.WinUICore.Commands {

	/// <summary>
	/// A command that a <see cref="ICommandTarget"/> can carry out.
	/// </summary>
	[Serializable]
	public abstract class Command {
	}

	/// <summary>
	/// An object that carries out commands.
	/// </summary>
	public interface ICommandTarget {
		bool RaiseCommand(Command command);
	}

	/// <summary>
	/// A key with the modifier combinations it applies to.
	/// </summary>
	public class KeyBinding {

		private ModifierKeys modifiers;
		private Keys key;

		/// <param name="modifiers">The modifier combinations (flags) under which the key applies.</param>
		/// <param name="key">The key code, without modifiers.</param>
		public KeyBinding(ModifierKeys modifiers, Keys key) {
			this.modifiers = modifiers;
			this.key = key;
		}

		public ModifierKeys Modifiers {
			get { return this.modifiers; }
		}

		public Keys Key {
			get { return this.key; }
		}

		/// <summary>
		/// Gets the <see cref="ModifierKeys"/> combination held in key data.
		/// </summary>
		public static ModifierKeys GetModifierKeys(Keys keyData) {
			bool shift = (keyData & Keys.Shift) == Keys.Shift;
			bool control = (keyData & Keys.Control) == Keys.Control;
			bool alt = (keyData & Keys.Alt) == Keys.Alt;
			if (control && alt && shift) return ModifierKeys.ControlAltShift;
			if (control && alt) return ModifierKeys.ControlAlt;
			if (control && shift) return ModifierKeys.ControlShift;
			if (alt && shift) return ModifierKeys.AltShift;
			if (control) return ModifierKeys.Control;
			if (alt) return ModifierKeys.Alt;
			if (shift) return ModifierKeys.Shift;
			return ModifierKeys.None;
		}

		/// <summary>
		/// Returns whether the binding applies to the key data.
		/// </summary>
		public bool Matches(Keys keyData) {
			return ((keyData & Keys.KeyCode) == this.key) && ((this.modifiers & GetModifierKeys(keyData)) != 0);
		}

	}

	/// <summary>
	/// Links a command to the key binding that raises it.
	/// </summary>
	public class CommandLink {

		private Command command;
		private KeyBinding keyBinding;

		public CommandLink(Command command, KeyBinding keyBinding) {
			this.command = command;
			this.keyBinding = keyBinding;
		}

		public Command Command {
			get { return this.command; }
		}

		public KeyBinding KeyBinding {
			get { return this.keyBinding; }
		}

	}

	/// <summary>
	/// A list of command links, searchable by key.
	/// </summary>
	public class CommandLinkCollection : CollectionBase {

		/// <summary>
		/// Gets the modifier key combination that is down.
		/// </summary>
		public static ModifierKeys GetCurrentModifierKeys() {
			return KeyBinding.GetModifierKeys(Control.ModifierKeys);
		}

		public int Add(CommandLink link) {
			return this.List.Add(link);
		}

		public void AddRange(CommandLink[] links) {
			foreach (CommandLink link in links)
				this.Add(link);
		}

		public void Remove(CommandLink link) {
			this.List.Remove(link);
		}

		public CommandLink this[int index] {
			get { return (CommandLink)this.List[index]; }
		}

		/// <summary>
		/// Returns the links whose key binding applies to the key data, in the order they were added.
		/// </summary>
		public CommandLink[] GetApplicableCommandLinks(Keys keyData) {
			List<CommandLink> links = new List<CommandLink>();
			foreach (CommandLink link in this.InnerList) {
				if ((link.KeyBinding != null) && link.KeyBinding.Matches(keyData))
					links.Add(link);
			}
			return links.ToArray();
		}

	}

}
