/*
 * Builds an AppKit NSMenu that mirrors a model ContextMenu tree, linking each native item to its
 * model item by setting its Identifier to the model ID. Lookups search recursively in either
 * direction by that ID. Name, icon and enabled-state events from the model update the matching
 * native item. Clicks arrive through the "MenuItem_Clicked:" selector and run the Command against
 * the selection that the supplied callback returns. As the menu's delegate, it counts open menus
 * so that WillOpen and the enabled-state refresh happen once per outermost open, and
 * RemoveHandlers unhooks both sides, run on the main thread from Dispose.
 */
using System;
using AppKit;
using Foundation;
using Galvira.FinModel;
using Galvira.Forms;

namespace Galvira.BankingForms
{
	public class ModelContextMenuMac : NSObject, INSMenuDelegate
	{
		#region Data

		NSMenu						m_aMenu;
		ContextMenu					m_aModelMenu;
		Func<ModelObjectList>		m_fnGetSelectedObjects;
		/// <summary>
		/// The number of this menu and its submenus now open. Zero means none is open, and only
		/// then do opening and validation refresh enabled state.
		/// </summary>
		int							m_nMenusOpen;
		
		#endregion

		#region Events

		public event EventHandler	WillOpen;

		#endregion
		
		#region Construction Ops
		
		public ModelContextMenuMac( ContextMenu aModelMenu, Func<ModelObjectList> fnGetSelectedObjects )
		{
			m_aModelMenu = aModelMenu;
			m_fnGetSelectedObjects = fnGetSelectedObjects;
			m_aMenu = new NSMenu();
			// A null model name becomes an empty title.
			m_aMenu.Title = aModelMenu.Name ?? string.Empty;
			m_aMenu.Delegate = this;
			_CreateMenu( m_aMenu, aModelMenu );
		}

		#endregion

		#region NSObject Overrides

		protected override void Dispose( bool disposing )
		{
			// RemoveHandlers changes AppKit objects, so it runs on the main thread even when
			// Dispose is called from elsewhere.
			NSThread.Current.InvokeOnMainThread( RemoveHandlers );
			base.Dispose( disposing );
		}

		#endregion
		
		#region Ops

		/// <summary>
		/// Clearing Target and Action stops the native items from calling back into this object.
		/// Nulling both fields makes a second call do nothing.
		/// </summary>
		public void RemoveHandlers()
		{
			if( m_aMenu != null )
			{
				foreach( NSMenuItem item in m_aMenu.Items ?? new NSMenuItem[ 0 ] )
				{
					item.Target = null;
					item.Action = null;
				}
				m_aMenu.Delegate = null;
				m_aMenu = null;
			}
			// Unsubscribes the same handlers that _CreateMenu attached, so the model items no
			// longer reach this object.
			if( m_aModelMenu != null && m_aModelMenu.Count > 0 )
			{
				foreach( ContextMenuItem aItem in m_aModelMenu )
				{
					aItem.EnabledChanged -= _ModelItem_EnabledChanged;
					aItem.NameChanged -= _ModelItem_NameChanged;
					aItem.IconChanged -= _ModelItem_IconChanged;
				}
				m_aModelMenu = null;
			}
		}

		#endregion

		#region Public Properties

		public NSMenu Menu { 
			get { 
				return m_aMenu; 
			} 
		}
		
		public ContextMenu ModelMenu { 
			get { 
				return m_aModelMenu; 
			} 
		}
		
		#endregion
		
		#region ContextMenuItem handling

		/// <summary>
		/// Finds the native item by the model item's ID across the whole menu tree, including
		/// submenus.
		/// </summary>
		private void _ModelItem_EnabledChanged( object sender, EventArgs e )
		{
			ContextMenuItem aItem = (ContextMenuItem)sender;
			NSMenuItem aMenuItem = _FindMenuItem( aItem.ID, m_aMenu );
			aMenuItem.Enabled = aItem.IsEnabled;
		}

		private void _ModelItem_NameChanged( object sender, EventArgs e )
		{
			ContextMenuItem aItem = (ContextMenuItem)sender;
			NSMenuItem aMenuItem = _FindMenuItem( aItem.ID, m_aMenu );
			aMenuItem.Title = aItem.Name;
		}
		
		private void _ModelItem_IconChanged( object sender, EventArgs e )
		{
			ContextMenuItem aItem = (ContextMenuItem)sender;
			NSMenuItem aMenuItem = _FindMenuItem( aItem.ID, m_aMenu );
			aMenuItem.Image = _GetIcon( aItem );
		}
		
		#endregion

		#region Menu Items handling

		/// <summary>
		/// Walks the model strip in order and adds a separator, a submenu (built by recursing into
		/// that CommandStrip) or a command item for each entry.
		/// </summary>
		private void _CreateMenu( NSMenu aMenu, CommandStrip aModelMenu )
		{
			foreach( CommandInfo info in aModelMenu )
			{
				if( info.Type == CommandInfo.CommandType.Sep )
				{
					NSMenuItem.SeparatorItem.Identifier = info.ID;
					aMenu.AddItem( NSMenuItem.SeparatorItem );
					continue;
				}
				
				if( info.Type == CommandInfo.CommandType.Menu )
				{
					NSMenuItem aMenuItem = new NSMenuItem( info.Name );
					aMenuItem.Identifier = info.ID;
					aMenuItem.Submenu = new NSMenu( info.Name ?? string.Empty );
					_CreateMenu( aMenuItem.Submenu, info as CommandStrip );
					aMenu.AddItem( aMenuItem );
					continue;
				}

				//Command
				string	sName = info.Name;
				// Add ellipsis ("...") for commands that present dialog
				if( info.OpensDialog )
					sName += "...";
				// For commands that open a dialog, the title already carries the ellipsis added
				// above.
				NSMenuItem aItem = new NSMenuItem( sName );
				// A key equivalent and its modifier mask are set only when the shortcut yields a
				// non-empty key code.
				String sKeyCode = info.ShortcutKeys.GetKeyCode();
				if( !String.IsNullOrEmpty(sKeyCode) )
				{
					aItem.KeyEquivalent = sKeyCode;
					aItem.KeyEquivalentModifierMask = info.ShortcutKeys.GetOptionCode();
				}

				CommandMain aModelItem = info as CommandMain;
				if( aModelItem != null )
				{
					// Only CommandMain items follow enabled changes; every item follows name
					// and icon changes.
					aModelItem.EnabledChanged += _ModelItem_EnabledChanged;
					aItem.Enabled = aModelItem.IsEnabled;
				}
				info.NameChanged += _ModelItem_NameChanged;
				info.IconChanged += _ModelItem_IconChanged;

				aItem.Identifier = info.ID;
				aItem.Image = _GetIcon( info );
				aItem.Target = this;
				// The selector matches the Export on _MenuItem_Clicked, which AppKit calls on the
				// Target set above.
				aItem.Action = new ObjCRuntime.Selector( "MenuItem_Clicked:" );
				aMenu.AddItem( aItem );
			}
		}
		
		/// <summary>
		/// Returns with nothing set for None, F2 and Delete. Otherwise it masks out the key part
		/// and sets it only for letters A to Z, in lower case: a masked CommandShortcutKey.A gives
		/// "a".
		/// </summary>
		private void _SetupShortCutKey( NSMenuItem aMenuItem, CommandShortcutKey nShortCutKeys )
		{
			if( nShortCutKeys == CommandShortcutKey.None )
			{
				return;
			}
			if( nShortCutKeys == CommandShortcutKey.F2 || nShortCutKeys == CommandShortcutKey.Delete )
			{
				return;
			}
			CommandShortcutKey nVKCode = nShortCutKeys & CommandShortcutKey.Mask;
			if( nVKCode != CommandShortcutKey.None && nVKCode >= CommandShortcutKey.A && nVKCode <= CommandShortcutKey.Z )
			{
				aMenuItem.KeyEquivalent = nVKCode.ToString().ToLower();
			}
		}

		/// <summary>
		/// Only the first open, with the count at 0, raises WillOpen and refreshes the enabled
		/// state of the whole model menu. Submenus opened inside it just raise the count.
		/// </summary>
		[Export( "menuWillOpen:" )]
		public void MenuWillOpen( NSMenu aMenu )
		{
			if( m_nMenusOpen < 1 )
			{
				if( WillOpen != null )
				{
					WillOpen( this, EventArgs.Empty );
				}
				ModelObjectList vSelected = m_fnGetSelectedObjects();
				m_aModelMenu.RefreshEnabledState( vSelected );
			}
			++m_nMenusOpen;
		}

		/// <summary>
		/// Pairs with MenuWillOpen, so the count returns to 0 once every open menu has closed.
		/// </summary>
		[Export( "menuDidClose:" )]
		public void MenuDidClose( NSMenu aMenu )
		{
			--m_nMenusOpen;
		}

		/// <summary>
		/// Maps the clicked item back to its model item by Identifier. Only Command items run, and
		/// the selection is read at click time.
		/// </summary>
		[Export( "MenuItem_Clicked:" )]
		private void _MenuItem_Clicked( NSMenuItem aMenuItem )
		{
			Command aCommand = _FindItem( aMenuItem.Identifier, m_aModelMenu ) as Command;
			if( aCommand != null )
			{
				ModelObjectList vSelected = m_fnGetSelectedObjects();
				aCommand.Execute( vSelected );
			}
		}

		/// <summary>
		/// When no menu is open, as when AppKit checks an item for a key equivalent, the matched
		/// item's enabled state is refreshed first. Items that are not Commands always report
		/// disabled.
		/// </summary>
		[Export( "validateMenuItem:" )]
		private bool _ValidateMenuItem( NSMenuItem aMenuItem )
		{
			CommandInfo aModelMenuItem = _FindItem( aMenuItem.Identifier, m_aModelMenu );
			if( m_nMenusOpen < 1 )
			{
				ModelObjectList vSelected = m_fnGetSelectedObjects();
				ContextMenu aMenu = aModelMenuItem as ContextMenu;
				if( aMenu != null )
				{
					aMenu.RefreshEnabledState( vSelected );
				}
				ContextMenuItem aItem = aModelMenuItem as ContextMenuItem;
				if( aItem != null )
				{
					aItem.RefreshEnabledState( vSelected );
				}
			}
			Command aCommand = aModelMenuItem as Command;
			return aCommand != null ? aCommand.IsEnabled : false;
		}

		/// <summary>
		/// Depth-first search that checks each item before its submenu and returns null when no
		/// Identifier matches.
		/// </summary>
		private NSMenuItem _FindMenuItem( string sID, NSMenu aMenu )
		{
			foreach( NSMenuItem aItem in aMenu.Items )
			{
				if( aItem.Identifier == sID )
				{
					return aItem;
				}
				if( aItem.Submenu != null )
				{
					NSMenuItem aSearchItem = _FindMenuItem( sID, aItem.Submenu );
					if( aSearchItem != null )
					{
						return aSearchItem;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// The same depth-first search over the model tree, where any CommandStrip counts as a
		/// submenu.
		/// </summary>
		private CommandInfo _FindItem( string sID, CommandStrip aMenu )
		{
			foreach( CommandInfo item in aMenu )
			{
				if( item.ID == sID )
				{
					return item;
				}
				CommandStrip aSubMenu = item as CommandStrip;
				if( aSubMenu != null )
				{
					CommandInfo aSearchItem = _FindItem( sID, aSubMenu );
					if( aSearchItem != null )
					{
						return aSearchItem;
					}
				}
			}

			return null;
		}
		
		/// <summary>
		/// Returns null when the item has no icon name. Otherwise it returns the 18-point template
		/// image from the shared icon collection.
		/// </summary>
		private NSImage _GetIcon( CommandInfo aInfoItem )
		{
			string	sIconName = aInfoItem.IconName;
			if( String.IsNullOrEmpty( sIconName ) )
				return null;
			return FormIconsSourceCollection.Singleton.GetTemplate18px( sIconName );
		}
		
		/// <summary>
		/// Scales the image to 18 x 18 and marks it as a template so AppKit tints it to match the
		/// menu's appearance. A null image passes through.
		/// </summary>
		private NSImage _ResizeImage( NSImage aImage )
		{
			if( aImage != null )
			{
				aImage = Mac.Image.Resize( aImage, new CoreGraphics.CGSize( 18, 18 ) );
				aImage.Template = true;
			}
			return aImage;
		}
		#endregion	
	
		#region NSMenuDelegate implementation
		public void MenuWillHighlightItem(NSMenu menu, NSMenuItem item)
		{
		}
		#endregion
	}
}
