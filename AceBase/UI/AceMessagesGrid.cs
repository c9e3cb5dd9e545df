/*
 * A Janus GridEX grid that lists LanralinMessage rows in fixed, right-to-left columns. It formats
 * dates, styles each row by whether it is selected and whether it has been read, and handles
 * opening messages, grouping by source and briefly highlighting rows. Every read-state change,
 * whether from the checkbox, a click, a double-click or a menu command, passes through the
 * MarkMessages overloads. These reach AceMessagesManager and then repaint. Row styles come from
 * the owning AceMessagesControl through GetDrawStyle. They are reapplied when each row is
 * formatted and painted, so a repaint is enough to show a new read state.
 */
using System;
using System.Collections.Generic;
using Janus.Windows.GridEX;
using System.ComponentModel;
using System.Windows.Forms;
using Solvelin.Ace;
using System.Drawing;
using Lanralin.Core;
using Lanralin.Message;


namespace Solvelin.Ace.UI
{
	public class AceMessagesGrid : GridEX
	{
        #region Fields
        
        /// <summary>
        /// Set on a right-button press and cleared after every mouse-up, so during one
        /// press-and-release it tells other code, through RightMouseButtonClicked, whether the
        /// gesture used the right button.
        /// </summary>
        private bool m_RightMouseButtonClicked;
        private GridEXRow m_ClickedRow;

        /// <summary>
        /// The column objects are kept so that handlers can compare a clicked or painted column by
        /// Index or Key.
        /// </summary>
        private GridEXColumn m_ReadColumn;
        private GridEXColumn m_ImageColumn;
        private GridEXColumn m_SourceColumn;
        private GridEXColumn m_SubjectColumn;
        private GridEXColumn m_ReceivedColumn;
        private GridEXColumn m_PublishedColumn;
        private GridEXColumn m_RelatedItemsColumn;

        /// <summary>
        /// Milliseconds a highlighted row keeps the highlight style before ResetRowStyleTick
        /// restores it; 3000 is three seconds.
        /// </summary>
        private int m_RowHighlightInterval = 3000;
        private object m_GetRowsSynchObj = new object();
        /// <summary>
        /// Owning control that supplies draw styles, the message preview and the search toolbar. It
        /// is null when the parameterless constructor is used.
        /// </summary>
        private AceMessagesControl m_MessagesControl;
        
        #endregion Fields

        #region Events

        #region RelatedItemsDoubleClick

        /// <summary>
        /// Raised only from a row double-click over the related-items column. It carries the
        /// message and whether Ctrl was held.
        /// </summary>
        public delegate void RelatedItemsDoubleClickEventHandler(object sender, RelatedItemsDoubleClickEventArgs e);
        public event RelatedItemsDoubleClickEventHandler RelatedItemsDoubleClick;

        #endregion RelatedItemsDoubleClick

        #endregion Events

        #region Constructors

        /// <summary>
        /// Chains with a null control. GetDrawStyle then returns null, so rows keep the grid's
        /// default styles and Ctrl+F falls through to the base handling.
        /// </summary>
        public AceMessagesGrid()
            : this( null )
        {
        }

        /// <summary>
        /// Builds the root table, adds the columns, sets the default sort and wires the handlers.
        /// The columns must exist before the sort key, because the key refers to m_ReceivedColumn.
        /// </summary>
        public AceMessagesGrid( AceMessagesControl messagesControl )
		{
            m_MessagesControl = messagesControl;

            // Create root table
            RootTable = new GridEXTable(  );
            
            //Localize to Hebrew
            this.RightToLeft = RightToLeft.Yes;
            // Replaces the group-by box prompt with Hebrew text. The box is hidden further down
            // with GroupByBoxVisible = false.
            this.BuiltInTexts[ GridEXBuiltInText.DragAHeaderHere ] = "גרור לכאן כותרת של עמודה על מנת לקבץ לפיה.";
            
            // DrawGridArea runs for each painted area. It restyles the row and rewrites the date
            // text in the owner-drawn date cells.
            this.DrawGridArea += new DrawGridAreaEventHandler(HandleDrawGridArea);
            // Checkbox edits are intercepted here so that the read state is changed through
            // AceMessagesManager rather than by the grid writing the bound value.
            this.EditingCell += new EditingCellEventHandler(HandleEditingCell);
            // Repainting on selection lets GetDrawStyle switch rows into and out of the
            // SelectedRow style.
            this.SelectionChanged += new EventHandler(HandleSelectionChanged);
            
            #region Columns Construction

            // Image
            m_ImageColumn = new GridEXColumn();

            m_ImageColumn.Caption = string.Empty;
            // Bound to an Image member, but HandleGridFormattingRow also sets each record cell's
            // Image from the message's source.
            m_ImageColumn.DataMember = "Image";
            m_ImageColumn.Key = "Image";
            m_ImageColumn.ColumnType = ColumnType.Image;
            // The width of 18 leaves one pixel on each side of the 16×16 image. AllowSize stops
            // the user resizing it, though the ImageColumnWidth setter can still change it.
            m_ImageColumn.Width = 18;
            m_ImageColumn.BoundImageSize = new Size(16, 16);
            m_ImageColumn.Selectable = false;
            m_ImageColumn.AllowSize = false;
            RootTable.Columns.Add( m_ImageColumn );

            // Source
            m_SourceColumn = new GridEXColumn();

            m_SourceColumn.Caption = "מקור";
            // The Key differs from the DataMember. ClearGroupping and GroupBySource look the
            // column up by Key.
            m_SourceColumn.DataMember = "Sender";
            m_SourceColumn.Key = "Source";
            m_SourceColumn.Selectable = false;
            m_SourceColumn.Width = 200;
            RootTable.Columns.Add( m_SourceColumn );

            //Readic column
            m_ReadColumn = new GridEXColumn();

            m_ReadColumn.DataMember = "Read";           
            m_ReadColumn.Key = "Read";
            // With tri-state off, the checkbox only yields true or false. HandleEditingCell relies
            // on this when it casts e.Value to bool.
            m_ReadColumn.EditType = EditType.CheckBox;
            m_ReadColumn.ColumnType = ColumnType.CheckBox; 
            m_ReadColumn.CheckBoxAlignment = CheckBoxAlignment.Right;
            m_ReadColumn.CheckBoxFalseValue = false;
            m_ReadColumn.CheckBoxTrueValue = true;
            m_ReadColumn.CheckBoxNullValue = null;
            m_ReadColumn.CheckBoxTriState = false;
            m_ReadColumn.AllowSort = false;
            m_ReadColumn.UseHeaderSelector = true;
            m_ReadColumn.ShowRowSelector = true;            
            m_ReadColumn.Width = 18;
            m_ReadColumn.AllowSize = false;
            RootTable.Columns.Add( m_ReadColumn ); 

            // Subject
            m_SubjectColumn = new GridEXColumn();
            
            m_SubjectColumn.Caption = "נושא";
            m_SubjectColumn.DataMember = "Subject";
            m_SubjectColumn.Key = "Subject";
            m_SubjectColumn.Selectable = false;
            m_SubjectColumn.Width = 350;
            RootTable.Columns.Add( m_SubjectColumn );

            // Received
            m_ReceivedColumn = new GridEXColumn();
            
            m_ReceivedColumn.Caption = "התקבל";
            m_ReceivedColumn.DataMember = "Received";
            m_ReceivedColumn.Key = "Received";
            m_ReceivedColumn.Selectable = false;
            m_ReceivedColumn.Width = 90;
            // Dates stay left-to-right, aligned Far, and the cell is owner-drawn so
            // HandleDrawGridArea can replace the displayed text.
            m_ReceivedColumn.RightToLeft = RightToLeft.No;
            m_ReceivedColumn.TextAlignment = TextAlignment.Far;
            m_ReceivedColumn.OwnerDrawnMode = ColumnOwnerDrawnMode.Cell;
            RootTable.Columns.Add( m_ReceivedColumn );
                        
            // Published
            m_PublishedColumn = new GridEXColumn();
            
            m_PublishedColumn.Caption = "פורסם";
            m_PublishedColumn.DataMember = "Published";
            m_PublishedColumn.Key = "Published";
            m_PublishedColumn.Selectable = false;
            m_PublishedColumn.Width = 90;
            m_PublishedColumn.RightToLeft = RightToLeft.No;
            m_PublishedColumn.TextAlignment = TextAlignment.Far;
            m_PublishedColumn.OwnerDrawnMode = ColumnOwnerDrawnMode.Cell;
            RootTable.Columns.Add( m_PublishedColumn );

            // Related Items
            m_RelatedItemsColumn = new GridEXColumn();

            m_RelatedItemsColumn.Caption = "ניירות בכתבה";
            m_RelatedItemsColumn.DataMember = "RelatedItems";
            m_RelatedItemsColumn.Key = "RelatedItems";
            m_RelatedItemsColumn.Selectable = false;
            m_RelatedItemsColumn.Width = 160;
            RootTable.Columns.Add( m_RelatedItemsColumn );

            #endregion Columns Construction
            
            // Sort Keys
            RootTable.SortKeys.Add( new GridEXSortKey( m_ReceivedColumn, SortOrder.Descending ) );            
            
            // Grid Properties
            this.GroupMode = Janus.Windows.GridEX.GroupMode.Expanded;
            // SelectionMode None together with AllowEdit True means the only edit that matters is
            // the read checkbox, and HandleEditingCell cancels that edit after applying it itself.
            this.HideSelection = HideSelection.HighlightInactive;
            this.GroupByBoxVisible = false;
            this.UseCompatibleTextRendering = true;
            this.CellSelectionMode = Janus.Windows.GridEX.CellSelectionMode.SingleCell;
            this.SelectionMode = Janus.Windows.GridEX.SelectionMode.None;
            this.AllowEdit = Janus.Windows.GridEX.InheritableBoolean.True;

            // Set To Fill the Parent
            this.Dock = DockStyle.Fill;
            
            // Events

            this.FormattingRow += new RowLoadEventHandler(HandleGridFormattingRow);
            // Double-click opens the message according to DoubleClickBehaviour.
            this.RowDoubleClick += new RowActionEventHandler(HandleAceMessagesGridRowDoubleClick);
        }

		#endregion

        #region Processes

        /// <summary>
        /// Processes a command key.
        /// </summary>
        /// <param name="msg">A <see cref="T:System.Windows.Forms.Message"></see>, passed by reference, that represents the Win32 message to process.</param>
        /// <param name="keyData">One of the <see cref="T:System.Windows.Forms.Keys"></see> values that represents the key to process.</param>
        /// <returns>
        /// true if the character was processed by the control; otherwise, false.
        /// </returns>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+F is consumed only when there is a messages control and SelectSearchToolbar
            // reports success. Otherwise the key goes through normal processing.
            if ((keyData == ( Keys.F | Keys.Control )) && (m_MessagesControl != null) && (m_MessagesControl.SelectSearchToolbar()))
            { 
                return true; 
            }
            
            return base.ProcessCmdKey( ref msg, keyData );
        }

        /// <summary>
        /// Invalidate and Refresh force an immediate repaint, so HandleDrawGridArea restyles the
        /// rows with their new selection state.
        /// </summary>
        private void HandleSelectionChanged(object sender, EventArgs e)
        {
            this.Invalidate();
            this.Refresh();
        }
                
        /// <summary>
        /// Acts only on the read column. It inverts the shown value and marks the current row; if
        /// that row is a group header, every record under it is marked. It then cancels the edit so
        /// the grid does not write the value itself. For example, clicking an unchecked box gives
        /// e.Value false, so read becomes true, and the repaint in MarkMessages shows the new
        /// state.
        /// </summary>
        private void HandleEditingCell(object sender, EditingCellEventArgs e)
        {
            if( e.Column.Key != m_ReadColumn.Key ) { return; }

            bool read = !(bool)e.Value;
            MarkMessages( this.CurrentRow, read );

            e.Cancel = true;
        }

        /// <summary>
        /// The row is restyled before the date text is changed. A date from today shows only hours,
        /// minutes and seconds. Any other day shows day/month/two-digit year plus hours and
        /// minutes. The cell value must be a DateTime for the cast, and "today" is judged by the
        /// local clock's date.
        /// </summary>
        private void HandleDrawGridArea(object sender, DrawGridAreaEventArgs e)
        {
            SetRowStyle( e.Row );

            if( e.Column.Index == m_ReceivedColumn.Index || e.Column.Index == m_PublishedColumn.Index )
            {
                GridEXCell cell = e.Row.Cells[ e.Column ];

                DateTime date = (DateTime)cell.Value;
                
                if( date.Date == DateTime.Now.Date )
                {
                    cell.Text = date.ToString("HH:mm:ss");
                }
                else
                {
                    cell.Text = date.ToString("dd/MM/yy HH:mm");
                }
            }
        }

        /// <summary>
        /// Gets or sets the DoubleClickBehaviour.
        /// </summary>
        /// <value>The DoubleClickBehaviour.</value>
        public DoubleClickBehaviour DoubleClickBehaviour { get; set; }

        /// <summary>
        /// Only record rows backed by a LanralinMessage respond. A double-click on the
        /// related-items column only raises RelatedItemsDoubleClick and leaves the read state
        /// alone. Other columns open the message according to DoubleClickBehaviour and then mark it
        /// read. A message with no link and no body just shows a notice and is marked read.
        /// </summary>
        private void HandleAceMessagesGridRowDoubleClick(object sender, RowActionEventArgs e)
        {
            // Sanity checks.
            if( e.Row.RowType != RowType.Record ) { return; }
            LanralinMessage message = e.Row.DataRow as LanralinMessage;
            if( message == null ) { return; }

            // The column under the current mouse position, which decides whether this is a
            // related-items double-click.
            GridEXColumn column = this.ColumnFromPoint();

            // Are we operating on the RelatedItems cell?
            if ((column != null) && (column.Index == m_RelatedItemsColumn.Index))
            {
                // Gotta have any listeners to make sense at all.
                if (this.RelatedItemsDoubleClick != null)
                {
                    // See if the double click on related items requires a CTRL to display the PreviewPanel.
                    bool forcePreview = ((ModifierKeys & Keys.Control) != 0);

                    // Invoke the event forwarding source and data.
                    this.RelatedItemsDoubleClick.Invoke(this, new RelatedItemsDoubleClickEventArgs(message, forcePreview));
                }

                // Double click on related items ends here.
                return;
            }

            // Build up the information.
            if( ( message.Link == null ) && ( string.IsNullOrEmpty( message.MessageBody ) ) )
            {
                AceMessageBox.Show( "הודעות",
                                    "אין מידע נוסף להודעה זו" );
                MarkMessage( message, true );
                return;
            }            

            // When no MziArticle is found for this grid, the method returns before MarkMessage, so
            // nothing opens and the message stays unread.
            MziArticle mziArticle = MziArticle.GetArticle( this );
            if( mziArticle == null ) { return; }

            switch( this.DoubleClickBehaviour )
            {
                case DoubleClickBehaviour.PopUp:
                    WebBrowserControl.Show( message );
                    break;
                
                case DoubleClickBehaviour.NewTab:
                    // Opens a fresh browser control each time, added with InternalAddMziControl,
                    // and navigates it to the message.
                    WebBrowserControl webBrowserControl = new WebBrowserControl();
                    // Ineed the version that allows us to add a specific tab.
                    mziArticle.InternalAddMziControl( webBrowserControl, -1, false );
                    webBrowserControl.NavigateTo( message );
                    break;

                case DoubleClickBehaviour.SameTab:
                    int requestedIndex;
                    // Reuses the first WebBrowserControl in the article if there is one. Otherwise
                    // a new one is appended at index ControlViewCollection.Count. requestedIndex
                    // is applied below only when it falls inside the collection.
                    WebBrowserControl candHit = mziArticle.GetMziControl(typeof(WebBrowserControl), out requestedIndex) as WebBrowserControl;
                    if (candHit == null)
                    {
                        // Need to add a new browser control.
                        candHit = new WebBrowserControl();
                        mziArticle.AddMziControl(candHit, mziArticle.ControlViewCollection.Count);
                        candHit.NavigateTo(message);
                    }
                    else
                    {
                        // Existing hit for the first found web browser control (if any exist).
                        candHit.NavigateTo(message);
                    }
                    // Set the index in case it is not the first WebBrowserControl.
                    if (requestedIndex >= 0 && requestedIndex < mziArticle.ControlViewCollection.Count)
                    {
                        mziArticle.ControlViewCollection.SelectedIndex = requestedIndex;
                    }
                    break;

                case DoubleClickBehaviour.PreviewPanel:                    
                    if( m_MessagesControl != null )
                    {
                        // Delegates to the messages control to show the current message in its
                        // preview. Without a control, this branch only marks the message read.
                        m_MessagesControl.PreviewCurrentMessage( true );
                    }
                    break;

                case DoubleClickBehaviour.ExternBrowser:
                {
                    // A message reaching here has a link or a body. If it has a link, the link
                    // opens externally; if it has only a body, it falls back to
                    // WebBrowserControl.Show.
                    string uRL = null;
                    if( message.Link != null )
                    {
                        uRL = message.Link.ToString();
                    }
                    // Fallback to WebBrowserControl
                    if (!string.IsNullOrEmpty(uRL))
                    {
                        FensaVio.Misc.RunProcess(uRL, false);
                    }
                    else
                    {
                        WebBrowserControl.Show(message);
                    }
                }
                    break;
            }

            // Every path out of the switch, including an unmatched DoubleClickBehaviour value,
            // marks the message read.
            MarkMessage( message, true );
        }

        /// <summary>
        /// Handles the GroupsChanged event.
        /// </summary>
        /// <param name="e">An <see cref="Janus.Windows.GridEX.GroupsChangedEventArgs"/> instance containing the event data.</param>
        protected override void OnGroupsChanged(GroupsChangedEventArgs e)
        {
            // Notice we can't just set the visibility to false.
            // We need to do it this way, otherwise after the first grouping,
            // Header menu will not consider these column visible.
            foreach (GridEXColumn c in RootTable.Columns)
            {
                // The read column's visibility is left as it is. Every other column is made
                // visible again before the grouped columns are hidden.
                if (c == m_ReadColumn) continue;

                c.Visible = true;
            }

            // Hide the grouping column.
            foreach (GridEXGroup group in RootTable.Groups)
            {
                // For example, grouping by Source hides Source. After the groups are cleared, the
                // loop above shows it again.
                group.Column.Visible = false;
            }

            base.OnGroupsChanged(e);
        }

        /// <summary>
        /// Runs for each row as it is formatted. A group header's caption gets "unread/total"
        /// appended. For example, three message children with one read give "caption 2/3"; children
        /// without a message are left out of the total. A record row gets alignment, a tooltip, a
        /// source image and a related-items value. Both kinds finish with SetRowStyle.
        /// </summary>
        private void HandleGridFormattingRow(object sender, RowLoadEventArgs e)
        {
            if (e.Row.RowType == RowType.GroupHeader)
            {
                // Clear the default prefix for group names.
                e.Row.Group.Column.DefaultGroupPrefix = string.Empty;

                // Append a count of the unread messages.
                GridEXRow[] rows = e.Row.GetChildRows();
                int groupCount = rows.Length;
                int unreadCount = 0;
                foreach (GridEXRow subRow in rows)
                {
                    // Place a check in case the value is not a message (shouldn't happen)
                    LanralinMessage message = subRow.DataRow as LanralinMessage;
                    if (message == null)
                    {
                        groupCount--;
                        continue;
                    }
                    if (!message.Read)
                    {
                        unreadCount++;
                    }
                }
                e.Row.GroupCaption = string.Format("{0} {1}/{2}", e.Row.GroupCaption, unreadCount, groupCount);
            }
            else
            {
                #region Setting Subject alignment

                // A format style is created only when missing, so any style already on the cell is
                // kept.
                GridEXCell cell = e.Row.Cells[ m_SubjectColumn.Index ];

                if( cell.FormatStyle == null )
                {
                    cell.FormatStyle = new GridEXFormatStyle();
                }

                // Hebrew text is aligned Near and other text Far, so each kind of text keeps its
                // natural side in the right-to-left grid.
                cell.FormatStyle.TextAlignment = FensaVio.Misc.ContainsHebrew( cell.Text ) ? TextAlignment.Near : TextAlignment.Far;
                                
                LanralinMessage message = e.Row.DataRow as LanralinMessage;

                if( ( message != null ) && (!string.IsNullOrEmpty(message.MessageBody)))
                {
                    // The tooltip is a short description of at most 100, and only messages with a
                    // body get one.
                    cell.ToolTipText = message.GetShortDescription(100);
                }

                #endregion Setting Subject alignment
                
                #region Setting Source alignment

                cell = e.Row.Cells[ m_SourceColumn.Index ];

                if( cell.FormatStyle == null )
                {
                    cell.FormatStyle = new GridEXFormatStyle();
                }

                cell.FormatStyle.TextAlignment = FensaVio.Misc.ContainsHebrew( cell.Text ) ? TextAlignment.Near : TextAlignment.Far;

                #endregion Setting Source alignment

                #region Setting Source image

                if( message != null )
                {
                    GridEXCell gridEXCell = e.Row.Cells[m_ImageColumn.Index];
                    // The source is looked up by the string form of SourceId. If no source is
                    // found, the null-conditional leaves the cell image null.
                    gridEXCell.Image = AceMessagesManager.Instance.GetMessageSource( message.SourceId.ToString() )?.Image;
                }

                #endregion Setting Source image

                #region Get Related ItemsValue

                // This section dereferences message without the null check used above, so it
                // relies on every record row carrying an LanralinMessage.
                if( !string.IsNullOrEmpty( message.RelatedItems ) )
                {
                    GridEXCell itemsCell = e.Row.Cells[ m_RelatedItemsColumn.Index ];

                    itemsCell.Text = message.RelatedItems;
                    itemsCell.ToolTipText = message.RelatedItems;
                }

                #endregion Get Related ItemsValue
            }
            
            SetRowStyle( e.Row );
        }

        /// <summary>
        /// Splits a comma-separated list, resolves each entry through CoreClient.GetItemInfo, keeps
        /// only entries with a non-empty name and joins them with commas. Null or empty input is
        /// returned unchanged. Entries are not trimmed, so "A, B" looks up " B". For example, "A,B"
        /// where only A resolves returns A's name alone.
        /// </summary>
        private string GetItemsNames( string s )
        {
            if( string.IsNullOrEmpty( s ) ) { return s; }
            
            string[] parts = s.Split( new char[] { ',' } );

            List<string> result = new List<string>();

            for( int i = 0; i < parts.Length; i++ )
            {
                ItemInfo itemInfo = Lanralin.CoreClient.CoreClient.Instance.GetItemInfo(parts[i], "");
                if( ( itemInfo != null ) && ( !string.IsNullOrEmpty( itemInfo.Name ) ) )
                {
                    result.Add( itemInfo.Name );
                }
            }

            return string.Join( ",", result );
        }

        /// <summary>
        /// Dispatches on cmd only; component and parm are not used. An unknown command does
        /// nothing.
        /// </summary>
        internal void MenuClick( string component, string cmd, string parm )
        {
            switch( cmd )
            {
                case "MarkAsRead":
                    MarkAsRead();
                    break;
                
                case "MarkAsUnread":
                    MarkAsUnread();
                    break;
                
                case "MarkAllAsRead":
                    MarkAllAsRead();
                    break;
                
                case "MarkAllAsUnread":
                    MarkAllAsUnread();
                    break;
                    
                case "CollapseAll":
                    CollapseAllGroups();
                    break;
                
                case "ExpandAll":
                    ExpandAllGroups();
                    break;
                
                case "Open":
                    OpenSelected();
                    break;
            }
        }

        /// <summary>
        /// Checks only the rows returned by GetRows. An empty grid counts as both all expanded and
        /// all collapsed.
        /// </summary>
        internal bool IsAllExpanded()
        {
            foreach( GridEXRow row in this.GetRows() )
            {
                if( !row.Expanded ) { return false; }
            }

            return true;
        }

        internal bool IsAllCollapsed()
        {
            foreach( GridEXRow row in this.GetRows() )
            {
                if( row.Expanded ) { return false; }
            }

            return true;
        }

        /// <summary>
        /// Converts the clicked row into the records to mark: a group header gives all its child
        /// records, and a record gives itself. Null or any other row type is ignored.
        /// </summary>
        private void MarkMessages(GridEXRow clickedRow, bool read)
        {
            if( clickedRow == null ) { return; }

            GridEXRow[] rowsToMark;

            if( clickedRow.RowType == RowType.GroupHeader )
            {
                rowsToMark = clickedRow.GetChildRecords();
            }
            else if( clickedRow.RowType == RowType.Record )
            {
                rowsToMark = new GridEXRow[] { clickedRow };
            }
            else
            {
                return;
            }
            
            MarkMessages( rowsToMark, read );
        }

        /// <summary>
        /// Rows whose DataRow is not a LanralinMessage are skipped, so a list with no messages ends
        /// as a no-op.
        /// </summary>
        private void MarkMessages(GridEXRow[] rowsToMark, bool read)
        {
            List<LanralinMessage> messagesToMark = new List<LanralinMessage>();

            foreach( GridEXRow row in rowsToMark )
            {
                LanralinMessage message = row.DataRow as LanralinMessage;
                if (message != null) messagesToMark.Add(message);
            }

            MarkMessages( messagesToMark, read );
        }

        /// <summary>
        /// Wraps one message in a list for the list overload.
        /// </summary>
        private void MarkMessage( LanralinMessage messageToMark, bool read )
        {
            List<LanralinMessage> messagesToMark = new List<LanralinMessage>();
            messagesToMark.Add( messageToMark );

            MarkMessages( messagesToMark, true );
        }

        /// <summary>
        /// All marking passes through here. An empty list does nothing. After the manager updates
        /// the messages, an immediate repaint lets HandleDrawGridArea apply the read or unread
        /// style.
        /// </summary>
        private void MarkMessages( List<LanralinMessage> messagesToMark, bool read )
        {
            if( messagesToMark.Count == 0 ) { return; }

            AceMessagesManager.Instance.MarkMessages( messagesToMark, read );

            this.Invalidate();
            this.Refresh();
        }

        /// <summary>
        /// Marks every message in the data source, including those hidden inside collapsed groups.
        /// It does nothing unless DataSource is a non-empty BindingList&lt;LanralinMessage&gt;. The
        /// copy means the manager receives a separate list, not the bound one.
        /// </summary>
        private void MarkMessages( bool read )
        {
            BindingList<LanralinMessage> bindingList = DataSource as BindingList<LanralinMessage>;

            if( ( bindingList == null ) || ( bindingList.Count == 0 ) ) { return; }

            List<LanralinMessage> messagesToMark = new List<LanralinMessage>( bindingList );

            AceMessagesManager.Instance.MarkMessages( messagesToMark, read );

            this.Invalidate();
            this.Refresh();
        }

        /// <summary>
        /// Returns null when there is no current row, when Row is negative, or when the current row
        /// is not a message, such as a group header.
        /// </summary>
        public LanralinMessage GetCurrentMessage()
        {
            GridEXRow row = GetRow();

            if( row == null || Row < 0 ) { return null; }
            
            return row.DataRow as LanralinMessage;
        }

        /// <summary>
        /// Gets the message row.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns></returns>
        public GridEXRow GetMessageRow(LanralinMessage message)
        {
            if (message == null)
            {
                return null;
            }

            foreach (GridEXRow row in GetRows())
            {
                GridEXRow result = GetMessageRow(message, row);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        private GridEXRow GetMessageRow(LanralinMessage message, GridEXRow row)
        {
            if (message == null)
            {
                return null;
            }

            LanralinMessage rowMessage = row.DataRow as LanralinMessage;

            // The Id match lets a different instance of the same message find its row.
            if( ReferenceEquals( message ,rowMessage ) || ( rowMessage != null && message.Id == rowMessage.Id ) )
            {
                return row;
            }

            GridEXRow[] childRows = row.GetChildRows();
            if( childRows == null || childRows.Length == 0 )
            {
                return null;
            }

            foreach (GridEXRow childRow in childRows)
            {
                GridEXRow result = GetMessageRow(message, childRow);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }
        
        /// <summary>
        /// Gets the collapsed groups.
        /// </summary>
        /// <returns></returns>
        public HashSet<object> GetCollapsedGroups()
        {
            HashSet<object> result = new HashSet<object>();
            
            for( int i = 0; i < this.RowCount; i++ )
            {
                GridEXRow row = this.GetRow( i );
                if( (row.RowType == RowType.GroupHeader) && ( !row.Expanded) )
                {
                    result.Add( row.GroupValue );
                }                
            }

            return result;
        }
        
        /// <summary>
        /// Sets the collapsed groups.
        /// </summary>
        /// <param name="collapsedGroups">The collapsed groups.</param>
        public void SetCollapsedGroups( HashSet<object> collapsedGroups )
        {
            for( int i = 0; i < this.RowCount; i++ )
            {
                GridEXRow row = this.GetRow( i );
                if( row.RowType == RowType.GroupHeader )
                {
                    row.Expanded = !collapsedGroups.Contains( row.GroupValue );
                }
            }
        }
        
        #region Saveable properties

        /// <summary>
        /// Each width is read and written through the column's current Index in RootTable, so the
        /// value follows the same column object. The related-items column has no such property.
        /// </summary>
        [Saveable()]
        public int ImageColumnWidth
        {
            get { return this.RootTable.Columns[ m_ImageColumn.Index ].Width; }
            set { this.RootTable.Columns[ m_ImageColumn.Index ].Width = value; }
        }

        [Saveable()]
        public int SourceColumnWidth
        {
            get { return this.RootTable.Columns[ m_SourceColumn.Index ].Width; }
            set { this.RootTable.Columns[ m_SourceColumn.Index ].Width = value; }
        }

        [Saveable()]
        public int SubjectColumnWidth
        {
            get { return this.RootTable.Columns[ m_SubjectColumn.Index ].Width; }
            set { this.RootTable.Columns[ m_SubjectColumn.Index ].Width = value; }
        }

        [Saveable()]
        public int ReceivedColumnWidth
        {
            get { return this.RootTable.Columns[ m_ReceivedColumn.Index ].Width; }
            set { this.RootTable.Columns[ m_ReceivedColumn.Index ].Width = value; }
        }

        [Saveable()]
        public int PublishedColumnWidth
        {
            get { return this.RootTable.Columns[m_PublishedColumn.Index].Width; }
            set { this.RootTable.Columns[m_PublishedColumn.Index].Width = value; }
        }

        #endregion
        
        /// <summary>
        /// Shows the source column and removes all groups. OnGroupsChanged then restores visibility
        /// for the other columns.
        /// </summary>
        public void ClearGroupping()
        {
            this.RootTable.Columns[ m_SourceColumn.Key ].Visible = true;
            this.RootTable.Groups.Clear();
        }

        /// <summary>
        /// Hides the source column, groups by it and expands every group so that all messages stay
        /// visible.
        /// </summary>
        public void GroupBySource()
        {
            this.RootTable.Columns[ m_SourceColumn.Key ].Visible = false;
            this.RootTable.Groups.Add( new GridEXGroup( this.RootTable.Columns[ m_SourceColumn.Key ] ) );
            ExpandAllGroups();
        }

        /// <summary>
        /// Read when HighlightMessages creates its timer. Timers that are already running keep the
        /// interval they started with.
        /// </summary>
        public int RowHighlightInterval
        {
            get { return m_RowHighlightInterval; }
            set { m_RowHighlightInterval = value; }
        }
        /// <summary>
        /// Highlights the messages.
        /// </summary>
        /// <param name="messages">The messages.</param>
        public void HighlightMessages(List<LanralinMessage> messages)
        {
            if( messages == null || messages.Count == 0 ){ return; }

            foreach( LanralinMessage message in messages )
            {
                GridEXRow row = this.GetMessageRow( message );

                if( row == null ) continue;

                DrawStyle style = m_MessagesControl.GetDrawStyle( "HighlitedRow" );
                if( style != null )
                {
                    row.RowStyle = new GridEXFormatStyle();                    
                    row.RowStyle.ForeColor = style.ForeColor;
                    row.RowStyle.BackColor = style.BackColor;
                    row.RowStyle.Font = style.Font;
                }
            }

            Timer tmr = new Timer();
            // ResetRowStyleTick reads this list back from Tag to know which rows to restore.
            tmr.Tag = new List<LanralinMessage>( messages );
            tmr.Interval = RowHighlightInterval;
            tmr.Tick += new EventHandler(ResetRowStyleTick);

            tmr.Start();
        }

        /// <summary>
        /// Stops and disposes the timer before restoring styles, so each timer fires once. Rows
        /// that can no longer be found give null, which SetRowStyle ignores.
        /// </summary>
        private void ResetRowStyleTick(object sender, EventArgs e)
        {
            Timer tmr = sender as Timer;

            if( tmr == null ) { return; }

            List<LanralinMessage> messages = tmr.Tag as List<LanralinMessage>;

            tmr.Stop();
            tmr.Dispose();

            if( messages == null || messages.Count == 0 ){ return; }

            foreach( LanralinMessage message in messages )
            {
                GridEXRow row = this.GetMessageRow( message );

                SetRowStyle( row );
            }

            this.Invalidate();
            this.Refresh();
        }

        /// <summary>
        /// Gives the row a new format style copied from its DrawStyle. A null row or a missing
        /// style leaves the row unchanged.
        /// </summary>
        private void SetRowStyle( GridEXRow row )
        {
            if( row == null ) { return; }

            DrawStyle rowStyle = GetDrawStyle( row );

            if( rowStyle == null ) { return; }

            row.RowStyle = new GridEXFormatStyle();
            row.RowStyle.ForeColor = rowStyle.ForeColor;
            row.RowStyle.BackColor = rowStyle.BackColor;
            row.RowStyle.Font = rowStyle.Font;
        }

        /// <summary>
        /// Checked in priority order: selected, then non-message rows such as group headers, then
        /// read, then unread. Without a messages control there is no style.
        /// </summary>
        private DrawStyle GetDrawStyle( GridEXRow row )
        {
            if( (row == null) || (m_MessagesControl == null) ) { return null; }

            if( row.Selected )
            {
                return m_MessagesControl.GetDrawStyle( "SelectedRow" );
            }

            LanralinMessage message = row.DataRow as LanralinMessage;

            if( message == null )
            {
                return m_MessagesControl.GetDrawStyle( "GroupHeader" );
            }

            if( message.Read )
            {
                return m_MessagesControl.GetDrawStyle( "ReadMessage" );
            }

            return m_MessagesControl.GetDrawStyle( "UnReadMessage" );
        }
        #endregion

        #region Methods

        private void MarkAsRead()
        {
            MarkMessages( this.CurrentRow, true );
        }

        /// <summary>
        /// Applies to the current row, or to all records under it when it is a group header.
        /// </summary>
        private void MarkAsUnread()
        {
            MarkMessages( this.CurrentRow, false );

            // Force "OnRowEnter()"
            this.Row = -3;
        }

        private void MarkAllAsRead()
        {
            MarkMessages( true );
        }

        private void MarkAllAsUnread()
        {
            MarkMessages( false );
        }

        /// <summary>
        /// Opens the checked rows. Launching the external browser needs both the ExternBrowser
        /// behaviour and a link on every checked message. openAll stays true only when no checked
        /// message has a link or a body; then a notice is shown and nothing is marked. For example,
        /// one checked message with a link and one with only a body both go to
        /// WebBrowserControl.Show and are marked read.
        /// </summary>
        private void OpenSelected()
        {
            bool launchBrowser = ( this.DoubleClickBehaviour == DoubleClickBehaviour.ExternBrowser );
            bool openAll = true;

            List<LanralinMessage> messagesToOpen = new List<LanralinMessage>();

            foreach( GridEXRow row in this.GetRows() )
            {
                if( row.IsChecked )
                {
                    LanralinMessage message = row.DataRow as LanralinMessage;
                    messagesToOpen.Add( message );

                    if( message.Link == null )
                    {
                        launchBrowser = false;
                    }

                    // If this message as a link or a body we don't open all.
                    if (message.Link != null || !string.IsNullOrEmpty(message.MessageBody))
                    {
                        openAll = false;
                    }
                }
            }

            if( messagesToOpen.Count == 0 ) { return; }

            if( openAll )
            {
                // Build up the information.
                AceMessageBox.Show( "הודעות",
                                    "אין מידע נוסף להודעות שנבחרו" );
                return;
            }

            if( !launchBrowser )
            {
                WebBrowserControl.Show( messagesToOpen );
                MarkMessages( messagesToOpen, true );
                return;
            }

            // Open in extern browser.
            for( int i = 0; i < messagesToOpen.Count; i++ )
            {
                // LaunchBrowser
                FensaVio.Misc.RunProcess( messagesToOpen[ i ].Link.ToString(), false );

                MarkMessage( messagesToOpen[ i ], true );
            }
        }

        /// <summary>
        /// Counts the rows from GetRows whose IsChecked is set.
        /// </summary>
        internal int GetSelectedCount()
        {
            int result = 0;

            foreach( GridEXRow row in this.GetRows() )
            {
                if( row.IsChecked )
                {
                    result++;
                }
            }

            return result;
        }

        /// <summary>
        /// Sets Expanded on every row returned by GetRows; CollapseAllGroups below does the
        /// reverse.
        /// </summary>
        private void ExpandAllGroups()
        {
            foreach( GridEXRow row in this.GetRows() )
            {
                row.Expanded = true;
            }
        }

        private void CollapseAllGroups()
        {
            foreach( GridEXRow row in this.GetRows() )
            {
                row.Expanded = false;
            }
        }
        
        #endregion
        
        #region Properties
        
        /// <summary>
        /// True from a right-button press until the next mouse-up completes.
        /// </summary>
        public bool RightMouseButtonClicked
        {
            get{ return m_RightMouseButtonClicked; }
        }

        #endregion Properties
        
        #region Overrides

        /// <summary>
        /// The flag is set before the base call, so handlers run by the base press already see it.
        /// </summary>
        protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
        {
            if( e.Button == MouseButtons.Right )
            {
                m_RightMouseButtonClicked = true;
            }
            
            base.OnMouseDown( e );
        }

        /// <summary>
        /// The flag is cleared after the base call, so handlers raised during mouse-up still see it
        /// as set.
        /// </summary>
        protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
        {
            base.OnMouseUp( e );
            
            m_RightMouseButtonClicked = false;
        }

        #endregion Overrides

        #region Mouse Click

        /// <summary>
        /// A left click on a record marks it read, but only while the message preview layout is not
        /// None. Clicks on the read column are left to HandleEditingCell, and clicks outside any
        /// column are ignored.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick( e );

            if( e.Button != MouseButtons.Left ) { return; }
            
            GridEXColumn col = ColumnFromPoint(e.X, e.Y);
            if( ( col == null ) || ( col.Index == m_ReadColumn.Index ) )
            {
                return;
            }

            if( m_MessagesControl.MPLayout == MessagePreviewLocation.None ) { return; }

            GridEXRow row = GetRow( RowPositionFromPoint( e.X, e.Y ) );

            if( (row == null) || (row.RowType != RowType.Record) ) { return; }
            
            MarkMessages( new GridEXRow[] { row }, true );
        }

        #endregion Mouse Click

        #region IDisposable Members

        /// <summary>
        /// Drops the control reference and swaps in an empty list, so the grid lets go of the
        /// previous data source before the base dispose runs.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                m_MessagesControl = null;
                DataSource = new BindingList<LanralinMessage>();
            }

            base.Dispose( disposing );
        }

        #endregion IDisposable Members
    }
}
