/*
 * Wraps an AppKit table around a BaseModelTableSource, which supplies the rows, cell values,
 * column layout, context menu and key actions. ModelTableView builds its columns from the source's
 * TableLayout, routes keyboard and mouse input to the source, and writes user column changes back
 * into that layout. ModelTableViewSource is the NSTableView data source, and it forwards row
 * counts, values and sort changes to the same BaseModelTableSource. ModelTableViewImage holds an
 * image with a tooltip and an offset. ModelTableViewImageView pads an NSImageView vertically
 * inside a cell.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

using AppKit;
using Foundation;
using CoreGraphics;

using Galvira.Mac;
using Galvira.Forms;
using Galvira.AppBase;
using Galvira.FinModel;

namespace Galvira.BankingForms
{
    public sealed class ModelTableView : NSTableView
    {
        /// <summary>
        /// Base sizes in points, before font scaling; the three properties below scale them with
        /// the current theme's font scale.
        /// </summary>
        private const float g_nMINCOLAUTORESIZE = 40f;
        private const float g_nLINEHEIGHT = 16f;
        private const float g_nMINROWHEIGHT = 20f;

        /// <summary>
        /// Called by MenuForEvent to supply the context menu. CreateMenu sets it to _GetMenuEvent,
        /// and Remove clears it, after which MenuForEvent falls back to the base implementation.
        /// </summary>
        private MenuForEventDelegate m_aMenuForEventProvider = null;

        /// <summary>
        /// SaveColumnConfig returns at once while this is true, so widths that SizeToFit changes
        /// programmatically are not written into the saved layout.
        /// </summary>
        private bool m_fDenySaveColumn = false;

        /// <summary>
        /// Raised only through RaiseSelectionChanged, which other classes call; Remove clears every
        /// subscriber.
        /// </summary>
        public EventHandler SelectionChanged;

        private float MinColAutoresize => ((float)App.Singleton.Theme.ScaleToFontScale(g_nMINCOLAUTORESIZE));
        private float LineHeight => ((float)App.Singleton.Theme.ScaleToFontScale(g_nLINEHEIGHT));
        private float MinRowHeight => ((float)App.Singleton.Theme.ScaleToFontScale(g_nMINROWHEIGHT));

        /// <summary>
        /// Handle constructor used when the runtime wraps an existing native object; Model, the
        /// source and the columns are not set up on this path.
        /// </summary>
        internal ModelTableView(NativeHandle ptr) : base(ptr)
        { }

        /// <summary>
        /// Builds a complete table from a source and a model. The data source and the menu are
        /// created before the columns and the menu are read from the source, and AutoResizeColumns
        /// runs last, once every column exists.
        /// </summary>
        internal ModelTableView(CGRect aFrame, BaseModelTableSource aSource, FinModel.Model aModel) : base(aFrame)
        {
            if (aSource == null)
            {
                throw new ArgumentNullException("aSource is null");
            }

            if (aModel == null)
            {
                throw new ArgumentNullException("aModel is null");
            }

            this.Model = aModel;

            this.ModelViewTableSource = aSource;
            this.DataSource = new ModelTableViewSource(aSource);
            this.Delegate = new ModelTableViewDelegate();
            // Row height is the source's line count times the scaled line height, but never less
            // than the minimum row height. At font scale 1, one line gives max(16, 20) = 20 and
            // two lines give max(32, 20) = 32.
            this.RowHeight = Math.Max(aSource.RowHeightInTextLines() * this.LineHeight, this.MinRowHeight);
            // The vertical spacing of 8 is the same 8 that GetTableSize adds to each row.
            this.IntercellSpacing = new CGSize(4f, 8f);

            this.CreateColumns();
            this.CreateMenu();  

            this.FocusRingType = NSFocusRingType.None;
            this.AutoresizesSubviews = true;
            this.AutoresizingMask = NSViewResizingMask.WidthSizable;
            this.AllowsMultipleSelection = true;
            this.ColumnAutoresizingStyle = NSTableViewColumnAutoresizingStyle.LastColumnOnly;
            this.BackgroundColor = AppThemeImplBase<NSColor>.Singleton.ShinyColorBackground;

            this.AutoResizeColumns();
            base.DoubleClick += Handle_DoubleClick;
        }

        // Calculates the size so all rows can be shown. Must be at least one row height.
        public CGSize GetTableSize()
        {
            return this.GetTableSize((int)this.RowCount);
        }

        // Calculates the size so all rows can be shown. Must be at least one row height.
        public CGSize GetTableSize(int nRows)
        {
            // Each row is counted as RowHeight plus the 8-point vertical spacing, plus half an
            // extra row as slack. With RowHeight 20 and 3 rows this gives 28 × 3.5 = 98, before
            // the header height is added. With 0 rows it still gives 14.
            nfloat fHeight = (this.RowHeight + 8) * (nfloat)(nRows + 0.5);

            if (this.HeaderView != null)
            {
                fHeight += this.HeaderView.Frame.Height;
            }

            return new CGSize(this.Frame.Width, fHeight);
        }

        internal MenuForEventDelegate MenuForEventProvider
        {
            set { m_aMenuForEventProvider = value; }
        }

        public Model Model { get; private set; }
        internal BaseModelTableSource ModelViewTableSource { get; }

        /// <summary>
        /// Tears the view down on the main thread, as AppKit requires. The delegate, the data
        /// source and the handlers are detached before the view leaves its superview, so no later
        /// callback reaches the source or the model.
        /// </summary>
        internal void Remove()
        {
            this.InvokeOnMainThread(delegate ()
            {
                this.Delegate = null;
                this.DataSource = null;
                this.Model = null;
                m_aMenuForEventProvider = null;
                this.SelectionChanged = null;
                this.DoubleClick -= Handle_DoubleClick;
                this.RemoveFromSuperview();
            });
        }

        /// <summary>
        /// The flag around SizeToFit stops SaveColumnConfig from recording the resulting widths as
        /// user changes. The parameter is not read.
        /// </summary>
        public void AutoResizeColumns(bool fHasVerticalScroller = false)
        {
            m_fDenySaveColumn = true;

            this.SizeToFit();

            m_fDenySaveColumn = false;
        }

        /// <summary>
        /// Handles only key presses with none of the listed modifier flags; Shift alone still
        /// passes. A key code from 18 to 29 inclusive goes to the source first, and the normal
        /// table key handling runs only if the source reports that it did not consume the key.
        /// </summary>
        public override void KeyDown(NSEvent theEvent)
        {
            if (theEvent.Type == AppKit.NSEventType.KeyDown)
            {
                if (!(theEvent.ModifierFlags.HasFlag(NSEventModifierMask.AlternateKeyMask) ||
                    theEvent.ModifierFlags.HasFlag(NSEventModifierMask.CommandKeyMask) ||
                    theEvent.ModifierFlags.HasFlag(NSEventModifierMask.ControlKeyMask) ||
                    theEvent.ModifierFlags.HasFlag(NSEventModifierMask.FunctionKeyMask) ||
                    theEvent.ModifierFlags.HasFlag(NSEventModifierMask.HelpKeyMask) ||
                    theEvent.ModifierFlags.HasFlag(NSEventModifierMask.NumericPadKeyMask)))
                {
                    ushort nKeyCode = theEvent.KeyCode;
                    const ushort nNum1 = 18;
                    const ushort nNum9 = 29;
                    if (nKeyCode >= nNum1 && nKeyCode <= nNum9)
                    {
                        if (this.ModelViewTableSource.PerformNumKey(theEvent.KeyCode))
                        {
                            return;
                        }
                    }
                }
            }

            base.KeyDown(theEvent);
        }

        /// <summary>
        /// Key equivalents can reach this view even when it is not focused, so the first-responder
        /// check limits all shortcuts to a focused table. The order is: menu shortcuts, then
        /// Command+A and Command+C, then + and -, then the plain keys. Any exception is swallowed
        /// and reported as not handled.
        /// </summary>
        public override bool PerformKeyEquivalent(NSEvent theEvent)
        {
            try
            {
                if (theEvent.Type == NSEventType.KeyDown)
                {
                    if (this.Window.FirstResponder != this)
                    {
                        return false;
                    }

                    if (this.Menu != null)
                    {
                        if (this.Menu.PerformKeyEquivalent(theEvent))
                        {
                            return true;
                        }
                    }

                    // Any Command combination other than A or C returns false here and never
                    // reaches the plain-key switch below.
                    if (theEvent.ModifierFlags.HasFlag(NSEventModifierMask.CommandKeyMask))
                    {
                        switch (theEvent.KeyCode)
                        {
                            case 0x00: // A
                                this.SelectAll(this);
                                return true;
                            case 0x8: // C
                                return this.CopyToClipboard();
                            default:
                                return (false);
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(theEvent.Characters))
                    {
                        if (theEvent.Characters[0].Equals('+'))
                        {
                            return this.ModelViewTableSource.PlusPressed();
                        }
                        else if (theEvent.Characters[0].Equals('-'))
                        {
                            return this.ModelViewTableSource.MinusPressed();
                        }
                    }

                    switch (theEvent.KeyCode)
                    {
                        case 0x31: // Space bar
                            this.ModelViewTableSource.SpaceBarPressed(this);
                            return true;
                        case 0x33: // Delete key
                        case 0x75: // Fn+Delete
                            this.ModelViewTableSource.DeleteKeyPressed(this);
                            return true;
                        case 0x24: // Return key
                            this.ModelViewTableSource.DoubleClick(this);
                            return true;
                        case 0x7C: // Right arrow key
                            return this.ModelViewTableSource.RightArrowPressed();
                        case 0x7B: // Left arrow key
                            return this.ModelViewTableSource.LeftArrowPressed();
                    }
                }
            }
            catch (Exception)
            {
            }

            return (false);
        }

        public override NSMenu MenuForEvent(NSEvent aEvent)
        {
            NSMenu aMenu = null;
            this._PrepareRightClick(aEvent); // Do this before forwarding to model, because otherwise we don't know which row is selected in the list

            if (m_aMenuForEventProvider != null)
            {
                aMenu = m_aMenuForEventProvider(aEvent);
            }
            else
            {
                aMenu = base.MenuForEvent(aEvent);
            }

            return (aMenu);
        }

        /// <summary>
        /// NSIndexSet enumerates in ascending order, so the loop returns the object of the lowest
        /// selected row, or null if the source gives none.
        /// </summary>
        public object GetFirstSelectedObject()
        {
            if (this.SelectedRowCount < 1)
            {
                return (null);
            }

            foreach (nuint hRow in this.SelectedRows)
            {
                int nRow = (int)(uint)hRow;
                return (this.ModelViewTableSource.GetObject(nRow));
            }

            return (null);
        }

        public ModelObject[] GetItems()
        {
            return this.ModelViewTableSource.GetAllObjects();
        }

        /// <summary>
        /// Uses the row under the origin of the visible rectangle. NSTableView uses flipped
        /// coordinates, so this is the topmost visible row; the result is -1 if no row is there.
        /// </summary>
        public nint GetScrolledToRow()
        {
            CGRect viewRect = this.VisibleRect();
            return this.GetRow(viewRect.Location);
        }

        /// <summary>
        /// The array has one entry per selected row, in ascending row order, and may hold nulls if
        /// the source returns none for a row.
        /// </summary>
        public object[] GetSelectedObjects()
        {
            if (this.SelectedRowCount < 1)
            {
                return new object[0];
            }

            object[] vObjects = new object[this.SelectedRows.Count];

            int nInx = 0;
            foreach (nuint nRow in this.SelectedRows)
            {
                int nRowValue = ((int)(uint)nRow);
                vObjects[nInx] = this.ModelViewTableSource.GetObject(nRowValue);
                nInx++;
            }

            return (vObjects);
        }

        /// <summary>
        /// Unlike GetSelectedObjects, this skips rows whose object is null, so the list can be
        /// shorter than the selection.
        /// </summary>
        public ModelObjectList GetSelectedModelObjects()
        {
            if (this.SelectedRowCount < 1)
            {
                return new ModelObjectList();
            }

            ModelObjectList aObjects = new ModelObjectList();

            foreach (nuint hRow in this.SelectedRows)
            {
                var nRow = (uint)hRow;
                ModelObject aObject = this.ModelViewTableSource.GetObject((int)nRow);
                if (aObject != null)
                {
                    aObjects.Add(aObject);
                }
            }

            return (aObjects);
        }

        /// <summary>
        /// The source decides whether the table settles at its last row or its first.
        /// </summary>
        public void ResetScroll()
        {
            if (this.ModelViewTableSource.GetScrollPosition() == TableScrollPosition.Bottom)
            {
                this.ScrollRowToVisible(this.RowCount - 1);
            }
            else
            {
                this.ScrollRowToVisible(0);
            }
        }

        /// <summary>
        /// Passing null converts the point from window coordinates into this view's coordinates. A
        /// click outside every row clears the selection, so the menu provider sees no selected row.
        /// </summary>
        private void _PrepareRightClick(NSEvent aEvent)
        {
            if (aEvent == null) { return; }

            var nMousePos = this.ConvertPointFromView(aEvent.LocationInWindow, null);
            nint nRow = this.GetRow(nMousePos);
            if (nRow < 0 || nRow >= this.RowCount)
            {
                this.DeselectAll(this);
                return;
            }

            // Shift extends the selection instead of replacing it.
            bool fMultiSelect = this.AllowsMultipleSelection && ((((long)aEvent.ModifierFlags) & (long)NSEventModifierMask.ShiftKeyMask) != 0);
            // Shift adds the clicked row to the current selection.
            if (fMultiSelect)
            {
                this.SelectRow(nRow, fMultiSelect);
            }
            else
            {
                // Without Shift, right-clicking a row that is already selected keeps the whole
                // multi-selection, so the context menu acts on all of it. Clicking an unselected
                // row replaces the selection with that row.
                if (!this.SelectedRows.Contains((nuint)(uint)nRow))
                {
                    this.SelectRow(nRow, fMultiSelect);
                }
            }
        }

        /// <summary>
        /// Removes every existing column first, so RefreshColumns can rebuild the columns
        /// repeatedly without duplicates. A null layout leaves the table with no columns.
        /// </summary>
        private void CreateColumns()
        {
            TableLayout aLayout;
            bool fInhibitSorting;

            if (this.TableColumns() != null)
            {
                foreach (var aColumnOld in this.TableColumns())
                {
                    this.RemoveColumn(aColumnOld);
                }
            }

            aLayout = this.ModelViewTableSource.TableLayout;
            if (aLayout == null) { return; }

            // When InhibitSorting is true, no column gets a sort descriptor.
            fInhibitSorting = aLayout.TableInfo.InhibitSorting;
            for (int z = 0; z < aLayout.Count; z++)
            {
                TableColumn aColumnLayout = aLayout[z];

                // A column is sortable only when the table allows sorting and the column lacks the
                // NotSortable flag.
                bool fShouldAllowSorting = !fInhibitSorting && !((aColumnLayout.DisplayStyle & TableColumnDisplayStyle.NotSortable) == TableColumnDisplayStyle.NotSortable);

                Column aColumn = CreateNSColumn(aColumnLayout);
                this._FormatColumn(aColumnLayout.Tag, aColumn, fShouldAllowSorting);
                this.AddColumn(aColumn);
            }
        }

        /// <summary>
        /// Copies header text, tooltip, icon, alignment, visibility and width from the layout
        /// column onto a new Column, and keeps the layout column on it for later lookup.
        /// </summary>
        private static Column CreateNSColumn(TableColumn aColumnLayout)
        {
            Column aColumn = new Column(aColumnLayout.Tag);
            aColumn.HeaderCell.Font = AppTheme.Singleton.GetFont(Galvira.AppBase.AppThemeFonts.System11Medium);
            aColumn.TableColumn = aColumnLayout;

            aColumn.HeaderCell.Title = aColumnLayout.HeaderText ?? string.Empty;
            aColumn.HeaderToolTip = aColumnLayout.DisplayName ?? string.Empty;
            aColumn.DisplayName = aColumnLayout.DisplayName ?? string.Empty;

            if (!string.IsNullOrEmpty(aColumnLayout.HeaderIconName))
            {
                // The icon is tinted black, and the header cell is changed only if an image was
                // actually produced.
                NSImage aImage = Mac.Image.TintImage(FormIconsSourceCollection.Singleton.GetImage18px(aColumnLayout.HeaderIconName), NSColor.Black);
                if (aImage != null)
                {
                    aColumn.HeaderCell.Enabled = true;
                    aColumn.HeaderCell.Image = aImage;
                }
            }

            TableColumnDisplayStyle style = aColumnLayout.ColumnInfo.DisplayStyle;
            // Centered is tested before Right, so a style with both flags is centered; a style
            // with neither is left-aligned.
            if ((style & TableColumnDisplayStyle.Centered) == TableColumnDisplayStyle.Centered)
            {
                aColumn.HeaderCell.Alignment = NSTextAlignment.Center;
            }
            else if ((style & TableColumnDisplayStyle.Right) == TableColumnDisplayStyle.Right)
            {
                aColumn.HeaderCell.Alignment = NSTextAlignment.Right;
            }
            else
            {
                aColumn.HeaderCell.Alignment = NSTextAlignment.Left;
            }

            aColumn.Hidden = !aColumnLayout.Visible;
            aColumn.Width = aColumnLayout.Width;
            
            return aColumn;
        }

        /// <summary>
        /// Setting a sort descriptor prototype lets a header click produce a sort keyed by the
        /// column identifier, which SortDescriptorsChanged receives.
        /// </summary>
        private void _FormatColumn(string sColumnIdentifer, NSTableColumn aColumn, bool fAllowSorting)
        {
            if (fAllowSorting)
            {
                bool fIsAscending = this.ModelViewTableSource.IsColumnDefaultAscending(sColumnIdentifer);
                aColumn.SortDescriptorPrototype = new NSSortDescriptor(sColumnIdentifer, fIsAscending);
            }

            // Both resizing bits are cleared before the source's answers are applied, so leftover
            // defaults cannot enable resizing the source did not allow.
            aColumn.ResizingMask &= ~NSTableColumnResizing.UserResizingMask;
            aColumn.ResizingMask &= ~NSTableColumnResizing.Autoresizing;

            if (this.ModelViewTableSource.CanUserResizeColumn(sColumnIdentifer))
            {
                aColumn.ResizingMask |= NSTableColumnResizing.UserResizingMask;
            }

            if (this.ModelViewTableSource.CanWindowResizeColumn(sColumnIdentifer))
            {
                aColumn.ResizingMask |= NSTableColumnResizing.Autoresizing;
                // The minimum width applies only to columns the window may resize: 40 points at
                // font scale 1.
                aColumn.MinWidth = MinColAutoresize;
            }
        }

        private NSMenu _GetMenuEvent(NSEvent aEvent)
        {
            return this.Menu;
        }

        private void CreateMenu()
        {
            this.Menu = this.ModelViewTableSource.CreateMenu();
            this.MenuForEventProvider = _GetMenuEvent;
        }

        /// <summary>
        /// Writes the width, visibility and position of each column into the layout as one batched
        /// update. A column's array index becomes its DisplayIndex, and identifiers with no layout
        /// column are skipped.
        /// </summary>
        public void SaveColumnConfig(NSTableColumn[] vColumns)
        {
            if (m_fDenySaveColumn) { return; }

            TableLayout aLayout = this.ModelViewTableSource.TableLayout;

            aLayout.BeginUpdate();
            for (int z = 0; z < vColumns.Length; z++)
            {
                Column aColumn = (vColumns[z] as Column);
                string sTag = aColumn.Identifier;
                var aLayoutColumn = aLayout.FindColumn(sTag);
                if (aLayoutColumn != null)
                {
                    aLayoutColumn.Width = (int)aColumn.Width;
                    aLayoutColumn.Visible = !aColumn.Hidden;
                    aLayoutColumn.DisplayIndex = z;
                }
            }

            aLayout.EndUpdate();
        }

        public void RefreshColumns()
        {
            this.CreateColumns();
            this.CreateMenu();
            this.ReloadData();
        }

        /// <summary>
        /// Clears the stored layout and the sort, then rebuilds the columns and the menu from the
        /// reset layout.
        /// </summary>
        public void ResetColumns()
        {
            this.ModelViewTableSource.TableLayout.Reset();
            this.ModelViewTableSource.SortSource(null, true);
            this.RefreshColumns();
        }

        public void ResetSortOrder()
        {
            this.ModelViewTableSource.SortSource(null, true);
            this.RefreshColumns();
        }

        /// <summary>
        /// Selected objects are captured before the reload because their row indices may change.
        /// They are then reselected by object, and if none of them remains, the scroll position is
        /// reset.
        /// </summary>
        public void ReloadCache()
        {
            if (this == null || this.ModelViewTableSource == null)
            {
                return;
            }

            object[] vObjects = this.GetSelectedObjects();

            this.ModelViewTableSource.ReloadCache();
            this.ReloadData();

            // Reselect rows if still there
            if (!this.SelectRowsForObjects(vObjects, false))
            {
                this.ResetScroll();
            }
        }

        /// <summary>
        /// Null objects and objects the source cannot place in a row are skipped. If any row is
        /// found, the table selects them and scrolls to the lowest index, then returns true; if
        /// none is found, the selection is left untouched.
        /// </summary>
        public bool SelectRowsForObjects(object[] vObjects, bool fExtendingSelection)
        {
            NSMutableIndexSet vIndexSet = new NSMutableIndexSet();

            foreach (object aObject in vObjects)
            {
                if (aObject == null)
                {
                    continue;
                }

                int nRow = this.ModelViewTableSource.GetRowForObject(aObject);
                if (nRow >= 0)
                {
                    vIndexSet.Add((uint)nRow);
                }
            }

            if (vIndexSet.Count > 0)
            {
                this.SelectRows(vIndexSet, fExtendingSelection);
                this.ScrollRowToVisible((nint)vIndexSet.FirstIndex);
                return (true);
            }

            return (false);
        }

        public void ScrollToRowForObject(object aObject)
        {
            if (aObject == null)
            {
                return;
            }

            int nRow = this.ModelViewTableSource.GetRowForObject(aObject);
            if (nRow < 0)
            {
                return;
            }

            this.ScrollRowToVisible(nRow);
        }

        /// <summary>
        /// Returns null unless at least two rows are selected. With no status column, only the
        /// count is formatted. Otherwise the column's values are summed, skipping nulls: three rows
        /// with 10.5, null and 4 give 14.5.
        /// </summary>
        public string GetSelectionText()
        {
            nint nSelection = this.SelectedRowCount;

            if (nSelection <= 1)
            {
                return (null);
            }

            string sColumnInfoTag = this.ModelViewTableSource.GetStatusValueColumnTag();
            if (sColumnInfoTag == null)
            {
                return (Txt.Format("ModelTableView_SelectionLabel", nSelection));
            }

            decimal dcTotal = 0;
            nuint[] vSelected = this.SelectedRows.ToArray();
            for (int z = 0; z < vSelected.Length; z++)
            {
                nuint nSel = vSelected[z];
                object aValue = this.ModelViewTableSource.GetValue(this, sColumnInfoTag, (int)nSel);
                if (aValue != null)
                {
                    dcTotal += (decimal)aValue;
                }
            }

            return (Txt.Format("ModelTableView_StatusLabel", nSelection, dcTotal));
        }

        /// <summary>
        /// Builds tab-separated text from the selected objects, one line per object, covering the
        /// visible layout columns in layout order. It sets the clipboard even for an empty
        /// selection and returns false only if the list or the layout is null.
        /// </summary>
        private bool CopyToClipboard()
        {
            ModelObjectList aObjects = this.GetSelectedModelObjects();
            TableLayout aLayout = this.ModelViewTableSource.TableLayout;
            if (aObjects == null || aLayout == null)
            {
                return (false);
            }

            string sText = null;

            var vColumns = new List<TableColumn>();
            foreach (TableColumn aColumn in aLayout)
            {
                if (aColumn.Visible)
                {
                    vColumns.Add(aColumn);
                }
            }

            // The separator is a tab and the quote character is a double quote.
            var aFile = new Galvira.Csv.CsvFile('\t', '"');
            using (var aStream = new System.IO.MemoryStream())
            using (var aWriter = new System.IO.StreamWriter(aStream, UTF8Encoding.UTF8))
            {
                aFile.Create(aWriter);

                int nInx = 0;
                try
                {
                    foreach (var aObject in aObjects)
                    {
                        var aValues = new Galvira.Csv.CsvValues(aFile, vColumns.Count);

                        nInx = 0;
                        foreach (var aColumn in vColumns)
                        {
                            object aTableValue = aObject.GetTableValue(aColumn.Tag);
                            string sValue = aObject.FormatTableValue(aColumn.ColumnInfo, aTableValue);

                            if (sValue != null)
                            {
                                // Windows line breaks inside a value become single line feeds
                                // before the value is written.
                                sValue = sValue.Replace("\r\n", "\n");

                                // Excel doesn't like this thousand separator, and doesn't import thousands for numeric fields with it.
                                if (aColumn.ColumnInfo.DataType == TableColumnDataType.Numeric)
                                {
                                    // Removes the no-break space and the narrow no-break space,
                                    // the two characters the comment above refers to.
                                    sValue = sValue.Replace("\u00A0", string.Empty);
                                    sValue = sValue.Replace("\u202F", string.Empty);
                                }
                            }

                            aValues[nInx] = sValue;

                            nInx++;
                        }

                        aFile.WriteLine(aValues);
                    }

                    // The writer must be flushed and the stream rewound before reading, or the
                    // reader would see nothing. StreamReader's encoding detection consumes the
                    // byte-order mark that the UTF8 writer emits.
                    aWriter.Flush();
                    aStream.Position = 0;

                    using (var aReader = new System.IO.StreamReader(aStream))
                    {
                        sText = aReader.ReadToEnd();
                    }
                }
                finally
                {
                    aFile.Close();
                }
            }

            App.Singleton.Clipboard.SetText(sText);
            return (true);
        }

        internal void RaiseSelectionChanged()
        {
            this.SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Also called when Return is pressed, through PerformKeyEquivalent, so double-click and
        /// Return trigger the same source action.
        /// </summary>
        private void Handle_DoubleClick(object sender, EventArgs e)
        {
            this.ModelViewTableSource?.DoubleClick(this);
        }
    }

    /// <summary>
    /// Pairs an image with a tooltip and a vertical offset; the offset starts at 0.
    /// </summary>
    public class ModelTableViewImage
    {
        private NSImage m_aImage;
        private string m_sToolTip;
        private int m_nOffset = 0;

        public ModelTableViewImage(NSImage aImage, string sToolTip)
        {
            this.m_aImage = aImage;
            this.m_sToolTip = sToolTip;
        }

        public NSImage Image
        {
            get { return (m_aImage); }
            set { m_aImage = value; }
        }

        public string ToolTip
        {
            get { return (m_sToolTip); }
            set { m_sToolTip = value; }
        }

        public int VOffset
        {
            get { return (m_nOffset); }
            set { m_nOffset = value; }
        }
    }

    /// <summary>
    /// A cell view that pads an NSImageView at the top and bottom and lets its height follow the
    /// cell. With height 30 and padding 5, the image view is 20 high at y = 5.
    /// </summary>
    public class ModelTableViewImageView : NSView
    {
        private NSImageView m_aImageView = null;
        private NSNumber m_nPadding;

        public ModelTableViewImageView(nfloat fWidth, nfloat fHeight, nfloat nPadding) : base(new CoreGraphics.CGRect(0, 0, fWidth, fHeight))
        {
            this.AutoresizingMask = NSViewResizingMask.HeightSizable;
            this.AutoresizesSubviews = true;

            m_nPadding = NSNumber.FromNFloat(nPadding);
            // The image view takes the full width and the height minus the padding on both edges.
            CGSize tImageSize = new CGSize(fWidth, fHeight - ((nfloat)2 * nPadding));
            m_aImageView = this.CreateImageView(tImageSize);
            this.m_aImageView.SetFrameOrigin(new CGPoint(0, nPadding));
            this.AddSubview(this.m_aImageView);
        }

        public void Reset()
        {
            this.m_aImageView.ToolTip = string.Empty;
            this.m_aImageView.Image = new NSImage();    // Because empty or null throws Exception (setImage:]: argument is NULL')
        }

        /// <summary>
        /// An image taller than the padded area makes the image view fill the whole cell at origin
        /// 0; otherwise the padded frame is restored. The padding is read as Int32Value, so a
        /// padding of 2.5 counts as 2 here.
        /// </summary>
        public NSImage ImageValue
        {
            get { return m_aImageView.Image; }
            set
            {
                m_aImageView.Image = value;
                if (m_aImageView.Image != null)
                {
                    if (m_aImageView.Image.Size.Height > this.Frame.Height - ((nfloat)2 * m_nPadding.Int32Value))
                    {
                        this.m_aImageView.SetFrameSize(new CGSize(this.m_aImageView.Frame.Width, this.Frame.Height));
                        this.m_aImageView.SetFrameOrigin(new CGPoint(0, 0));
                    }
                    else
                    {
                        this.m_aImageView.SetFrameSize(new CGSize(this.m_aImageView.Frame.Width, this.Frame.Height - (nfloat)(2 * m_nPadding.Int32Value)));
                        this.m_aImageView.SetFrameOrigin(new CGPoint(0, m_nPadding.Int32Value));
                    }
                }
            }
        }

        public string Tooltip
        {
            get { return this.m_aImageView.ToolTip; }
            // A null tooltip is stored as an empty string.
            set { this.m_aImageView.ToolTip = value ?? string.Empty; }
        }

        private NSImageView CreateImageView(CGSize tSize)
        {
            NSImageView aView = new NSImageView(new CGRect(0, 0, tSize.Width, tSize.Height));
            // Images are not scaled and are pinned to the top of the view.
            aView.ImageScaling = NSImageScale.None;
            aView.ImageAlignment = NSImageAlignment.Top;
            aView.AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable;

            return (aView);
        }

    }

    /// <summary>
    /// Adapter that answers NSTableView data-source calls by forwarding them to the
    /// BaseModelTableSource.
    /// </summary>
    internal class ModelTableViewSource : NSTableViewDataSource
    {
        private BaseModelTableSource m_aModelViewSource;

        public ModelTableViewSource(NativeHandle handle) : base(handle)
        {
        }

        public BaseModelTableSource ModelViewTableSource => m_aModelViewSource;

        public ModelTableViewSource(BaseModelTableSource aViewSource)
        {
            m_aModelViewSource = aViewSource;
        }

        public override nint GetRowCount(NSTableView tableView)
        {
            return m_aModelViewSource.GetRowCount();
        }

        /// <summary>
        /// Returns a fresh placeholder wrapper for every cell rather than a model value; GetValue
        /// is the separate path to a cell's real value.
        /// </summary>
        public override NSObject GetObjectValue(NSTableView tableView, NSTableColumn tableColumn, nint row)
        {
            return NSObject.FromObject(new object());
        }

        /// <summary>
        /// Casts the table to ModelTableView, so this works only for tables of that type.
        /// </summary>
        public object GetValue(NSTableView tableView, NSTableColumn tableColumn, int row)
        {
            return this.m_aModelViewSource.GetValue((ModelTableView)tableView, tableColumn.Identifier, row);
        }

        public NSView CustomViewFormatting(NSView aView, NSTableColumn tableColumn, object aObjectValue, nint nRow)
        {
            return this.m_aModelViewSource.CustomViewFormatting(aView, tableColumn, aObjectValue, (int)nRow);
        }

        /// <summary>
        /// Only the primary sort descriptor is passed to the source, as its key and direction,
        /// before the table reloads. An empty descriptor list leaves the order unchanged.
        /// </summary>
        public override void SortDescriptorsChanged(NSTableView tableView, NSSortDescriptor[] oldDescriptors)
        {
            // Get sort descriptors
            NSSortDescriptor[] vSort = tableView.SortDescriptors;
            if (vSort == null || vSort.Length < 1)
            {
                return;
            }

            NSSortDescriptor aSort = vSort[0];
            this.m_aModelViewSource.SortSource(aSort.Key, aSort.Ascending);

            tableView.ReloadData();
        }

        internal NSColor GetRowColour(NSTableView aTableView, nint nRow)
        {
            return this.ModelViewTableSource.GetRowColor(aTableView, nRow);
        }
    }
}
