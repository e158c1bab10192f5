using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Galvira.Forms;

namespace Galvira.FinModel
{
	#region CommandShortcutKey

	/// <summary>The key of a command: a key code in the low 16 bits and the modifier keys above.</summary>
	[Flags]
	public enum CommandShortcutKey
	{
		None = 0,
		Delete = 0x2E,
		A = 0x41,
		Z = 0x5A,
		F2 = 0x71,
		Mask = 0xFFFF,
		Shift = 0x10000,
		Control = 0x20000,
		Alt = 0x40000,
	}

	#endregion

	#region CommandInfo

	/// <summary>An entry of a command strip: a command, a separator or a submenu.</summary>
	public abstract class CommandInfo
	{
		public enum CommandType
		{
			Command,
			Sep,
			Menu,
		}

		private string m_sName;
		private string m_sIconName;

		protected CommandInfo(CommandType nType, string sID, string sName)
		{
			Type = nType;
			ID = sID;
			m_sName = sName;
		}

		public event EventHandler NameChanged;
		public event EventHandler IconChanged;

		public CommandType Type { get; }
		public string ID { get; }
		public bool OpensDialog { get; init; }
		public CommandShortcutKey ShortcutKeys { get; init; }

		public string Name
		{
			get { return m_sName; }
			set
			{
				if (m_sName != value)
				{
					m_sName = value;
					NameChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		public string IconName
		{
			get { return m_sIconName; }
			set
			{
				if (m_sIconName != value)
				{
					m_sIconName = value;
					IconChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}
	}

	/// <summary>Commands in order, as a menu or toolbar shows them.</summary>
	public class CommandStrip : CommandInfo, IEnumerable<CommandInfo>
	{
		private readonly List<CommandInfo> m_vItems = new List<CommandInfo>();

		public CommandStrip(string sID, string sName) : base(CommandType.Menu, sID, sName)
		{
		}

		public int Count => m_vItems.Count;

		protected void AddItem(CommandInfo aItem)
		{
			m_vItems.Add(aItem);
		}

		public IEnumerator<CommandInfo> GetEnumerator() => m_vItems.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	#endregion

	#region Command

	/// <summary>A command that runs on the selected objects while it is enabled.</summary>
	public abstract class Command : CommandInfo
	{
		protected Command(CommandType nType, string sID, string sName) : base(nType, sID, sName)
		{
		}

		public abstract bool IsEnabled { get; }

		public abstract void Execute(ModelObjectList vSelectedObjects);
	}

	/// <summary>A command whose enabled state follows the selection and is reported when it changes.</summary>
	public abstract class CommandMain : Command
	{
		private bool m_fEnabled = true;

		protected CommandMain(CommandType nType, string sID, string sName) : base(nType, sID, sName)
		{
		}

		public event EventHandler EnabledChanged;

		public override bool IsEnabled => m_fEnabled;

		/// <summary>Works out from the selection whether the command applies to it.</summary>
		public void RefreshEnabledState(ModelObjectList vSelectedObjects)
		{
			bool fEnabled = Type == CommandType.Command && IsEnabledFor(vSelectedObjects);
			if (fEnabled != m_fEnabled)
			{
				m_fEnabled = fEnabled;
				EnabledChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		protected virtual bool IsEnabledFor(ModelObjectList vSelectedObjects)
		{
			return true;
		}
	}

	#endregion

	#region ContextMenu

	/// <summary>
	/// An item of a context menu. Executed, it runs OnExecute, which by default tells the menu's
	/// owner through the menu's Activated event.
	/// </summary>
	public class ContextMenuItem : CommandMain
	{
		public ContextMenuItem(string sMenuItem, IFormHost aOwnerFormHost) : this(CommandType.Command, sMenuItem)
		{
		}

		protected ContextMenuItem(CommandType nType, string sMenuItem) : base(nType, sMenuItem, Banking4.Txt.TryGet(sMenuItem))
		{
		}

		public ContextMenu Menu { get; internal set; }

		public override void Execute(ModelObjectList vSelectedObjects)
		{
			if (IsEnabled)
			{
				OnExecute(vSelectedObjects);
			}
		}

		protected virtual void OnExecute(ModelObjectList vSelectedObjects)
		{
			Menu?.OnActivated(this, vSelectedObjects);
		}
	}

	/// <summary>The line between groups of items.</summary>
	public class ContextMenuSeparator : ContextMenuItem
	{
		public ContextMenuSeparator(string sID) : base(CommandType.Sep, sID)
		{
		}
	}

	/// <summary>The commands a view offers on its selected objects.</summary>
	public class ContextMenu : CommandStrip
	{
		public class ActivatedArgs : EventArgs
		{
			public ActivatedArgs(ContextMenuItem aMenuItem, ModelObjectList vSelectedObjects)
			{
				MenuItem = aMenuItem;
				SelectedObjects = vSelectedObjects;
			}

			public ContextMenuItem MenuItem { get; }
			public ModelObjectList SelectedObjects { get; }
		}

		public ContextMenu(string sName) : base(sName, sName)
		{
		}

		/// <summary>An item was run that its owner carries out.</summary>
		public event EventHandler<ActivatedArgs> Activated;

		/// <summary>An item asks its owner to select these objects.</summary>
		public event EventHandler<ActivatedArgs> SelectObjects;

		public void Add(ContextMenuItem aItem)
		{
			aItem.Menu = this;
			AddItem(aItem);
		}

		public void RefreshEnabledState(ModelObjectList vSelectedObjects)
		{
			foreach (ContextMenuItem aItem in this)
			{
				aItem.RefreshEnabledState(vSelectedObjects);
			}
		}

		public CommandInfo FindShortcutKey(CommandShortcutKey nKey)
		{
			return this.FirstOrDefault(aItem => aItem.ShortcutKeys == nKey);
		}

		internal void OnActivated(ContextMenuItem aItem, ModelObjectList vSelectedObjects)
		{
			Activated?.Invoke(this, new ActivatedArgs(aItem, vSelectedObjects));
		}
	}

	#endregion
}
