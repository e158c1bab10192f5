using System;
using System.Collections.Generic;
using System.Linq;
using Galvira.FinModel;
using Galvira.Forms;

namespace Galvira.FinModelClient
{
	/// <summary>The main window of a wallet, as the host of its forms.</summary>
	public interface IMainWindow : IFormHost
	{
	}

	/// <summary>What a context menu can ask of the table it belongs to.</summary>
	public interface IContextMenuTableActions
	{
		void ChooseColumns();
		void ResetColumns();
		void ResetSorting();
	}

	/// <summary>
	/// Online banking work running for a form host. While it runs, the host's tables delete nothing.
	/// </summary>
	public static class Banking
	{
		private static readonly Dictionary<IFormHost, int> g_vRunning = new Dictionary<IFormHost, int>();

		public static bool InProgress(IFormHost aHost)
		{
			lock (g_vRunning)
			{
				return aHost != null && g_vRunning.ContainsKey(aHost);
			}
		}

		/// <summary>Marks work as running for aHost until the result is disposed.</summary>
		public static IDisposable Begin(IFormHost aHost)
		{
			lock (g_vRunning)
			{
				g_vRunning[aHost] = g_vRunning.GetValueOrDefault(aHost) + 1;
			}
			return new Work(aHost);
		}

		private sealed class Work : IDisposable
		{
			private readonly IFormHost m_aHost;

			public Work(IFormHost aHost)
			{
				m_aHost = aHost;
			}

			public void Dispose()
			{
				lock (g_vRunning)
				{
					if (--g_vRunning[m_aHost] == 0)
					{
						g_vRunning.Remove(m_aHost);
					}
				}
			}
		}
	}

	/// <summary>The context menus of the views of model objects.</summary>
	public static class ContextMenuFactory
	{
		/// <summary>Delete for the selected objects, then the table's column and sort commands; null for a view without an ID.</summary>
		public static ContextMenu CreateModelContextMenu(string sViewID, IMainWindow aMainWindow, IContextMenuTableActions aTableActions)
		{
			if (string.IsNullOrEmpty(sViewID))
			{
				return null;
			}
			ContextMenu aMenu = new ContextMenu(sViewID);
			aMenu.Add(new ContextMenuItemDelete(aMainWindow));
			aMenu.Add(new ContextMenuSeparator("ContextMenuSepTable"));
			aMenu.Add(new ContextMenuItemTable("ContextMenuItemChooseColumns", aMainWindow, aTableActions.ChooseColumns) { OpensDialog = true });
			aMenu.Add(new ContextMenuItemTable("ContextMenuItemResetColumns", aMainWindow, aTableActions.ResetColumns));
			aMenu.Add(new ContextMenuItemTable("ContextMenuItemResetSorting", aMainWindow, aTableActions.ResetSorting));
			return aMenu;
		}
	}

	/// <summary>Deletes the selected objects from the model; the Delete key runs it.</summary>
	public class ContextMenuItemDelete : ContextMenuItem
	{
		public ContextMenuItemDelete(IFormHost aOwnerFormHost) : base("ContextMenuItemDelete", aOwnerFormHost)
		{
			IconName = "Delete";
			ShortcutKeys = CommandShortcutKey.Delete;
		}

		protected override bool IsEnabledFor(ModelObjectList vSelectedObjects)
		{
			return vSelectedObjects.Count > 0 && vSelectedObjects.All(aObject => aObject.CanDelete);
		}

		protected override void OnExecute(ModelObjectList vSelectedObjects)
		{
			foreach (ModelObject aObject in vSelectedObjects)
			{
				aObject.Delete();
			}
		}
	}

	/// <summary>Runs an action of the table the menu belongs to; it applies whatever is selected.</summary>
	public class ContextMenuItemTable : ContextMenuItem
	{
		private readonly Action m_fnAction;

		public ContextMenuItemTable(string sMenuItem, IFormHost aOwnerFormHost, Action fnAction) : base(sMenuItem, aOwnerFormHost)
		{
			m_fnAction = fnAction;
		}

		protected override void OnExecute(ModelObjectList vSelectedObjects)
		{
			m_fnAction();
		}
	}
}
