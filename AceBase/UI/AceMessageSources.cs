/*
 * Defines the message-source model used by the UI: a saveable wrapper around a library message
 * source, change-notifying collections of sources and of groups, a group type that nests both, and
 * the event-argument types those collections raise. AceMessageSource writes itself to XML through
 * SaveableHelper, either fully or as its SourceId alone, and raises events around saving and
 * loading. The sources collection rebuilds itself from XML by reading source ids and resolving
 * each through AceMessagesManager.Instance, so any source it loads is the manager's instance
 * rather than a new one. Both collections raise a single CollectionChanged event carrying lists of
 * added and removed items. The file ends with static helpers that log a message and show it in a
 * MessageBox, and a class that shows a small centred notice window on every screen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using Lanralin;
using Lanralin.Message;

namespace Solvelin.Ace.UI
{
    #region [public] class AceMessageSource : LanralinMessageSource, ISaveable

    /// <summary>
    /// A saveable message source built from the library's LanralinMessageSource. It is saved by
    /// property through SaveableHelper and reports its own load state through IsLoading.
    /// </summary>
    [SaveAsElement]
    public class AceMessageSource : LanralinMessageSource, ISaveable
    {
        /// <summary>
        /// True only while LoadFromElement is running SaveableHelper.LoadProperties; read through
        /// IsLoading.
        /// </summary>
        protected bool m_IsLoading;

        protected AceMessageSource()
        {
        }

        /// <summary>
        /// Copies type, id, caption, url, default flag and image data from an existing source, so a
        /// library source can be stored in the collections below.
        /// </summary>
        public AceMessageSource(LanralinMessageSource src) :
            base(src.MessageType, src.Id, src.Caption, src.Url, src.IsDefault, src.ImageData)
        {
        }


        /// <summary>
        /// Read-only mirror of Id, marked Saveable so that it is the attribute written for the
        /// identity-only form and read back by AceMessagesSourcesCollection.LoadFromElement.
        /// </summary>
        [Saveable]
        public int SourceId
        {
            get { return Id; }
        }

        #region [public] bool DoSave { get; }

        /// <summary>
        /// Always true.
        /// </summary>
        public bool DoSave
        {
            get { return true; }
        }

        #endregion [public] bool DoSave { get; }

        #region [private] void IdentityOnlyPropertyCallback(SaveableHelper.SaveablePropertyInfo spi)

        /// <summary>
        /// Used only for SaveableOption.IdentityOnly: it marks every property other than SourceId
        /// as handled, so SourceId is the only property the callback leaves unclaimed.
        /// </summary>
        private void IdentityOnlyPropertyCallback(SaveableHelper.SaveablePropertyInfo spi)
        {
            if (spi.PropertyName != "SourceId")
                spi.Handled = true;
        }

        #endregion [private] void IdentityOnlyPropertyCallback(SaveableHelper.SaveablePropertyInfo spi)

        #region XmlElement GetXmlElement(XmlDocument doc)

        /// <summary>
        /// Builds the XML element for this source. IdentityOnly installs the filtering callback and
        /// then jumps into the default branch, so both paths raise Serializing before the element
        /// is built. Explicit is not supported and throws NotImplementedException, and any unlisted
        /// option value falls through to the default path.
        /// </summary>
        public virtual XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
        {
            var sh = new SaveableHelper(this);
            switch (saveableOption)
            {
                case SaveableOption.IdentityOnly:
                    {
                        sh.PropertyCallback = IdentityOnlyPropertyCallback;
                        goto default;
                    }
                case SaveableOption.Explicit:
                    throw new NotImplementedException("SaveableOption.Explicit");
                case SaveableOption.Default:
                default:
                    {
                        if (Serializing != null)
                            Serializing(this, EventArgs.Empty);

                        return sh.GetXmlElement(doc);
                    }
            }
        }

        /// <summary>
        /// Shortcut for the full, unfiltered form.
        /// </summary>
        public virtual XmlElement GetXmlElement(XmlDocument doc)
        {
            return GetXmlElement(doc, SaveableOption.Default);
        }

        #endregion XmlElement GetXmlElement(XmlDocument doc)

        #region Events

        /// <summary>
        /// Serializing fires just before an element is built; Loading and Loaded fire around
        /// LoadFromElement.
        /// </summary>
        public event EventHandler Serializing;
        public event EventHandler Loading;
        public event EventHandler Loaded;

        #endregion Events

        #region [public] bool IsLoading { get; }

        /// <summary>
        /// Hidden from property grids; callers can check it to tell loader-driven property changes
        /// from user edits.
        /// </summary>
        [Browsable(false)]
        public virtual bool IsLoading
        {
            get { return m_IsLoading; }
        }

        #endregion [public] bool IsLoading { get; }

        #region LoadFromElement(XmlElement xmlElement)

        /// <summary>
        /// Raises Loading, fills the properties from the element through SaveableHelper with
        /// m_IsLoading set, then raises Loaded. If LoadProperties throws, m_IsLoading stays true
        /// and Loaded is not raised.
        /// </summary>
        public virtual void LoadFromElement(XmlElement xmlElement)
        {
            if (Loading != null)
                Loading(this, EventArgs.Empty);

            var sh = new SaveableHelper(this);
            m_IsLoading = true;
            sh.LoadProperties(xmlElement);
            m_IsLoading = false;

            if (Loaded != null)
                Loaded(this, EventArgs.Empty);
        }

        #endregion LoadFromElement(XmlElement xmlElement)
    }

    #endregion [public] class AceMessageSource : LanralinMessageSource, ISaveable

    #region [public] class AceMessagesSourcesCollection : AceCollection<AceMessageSource>

    /// <summary>
    /// A collection of message sources that holds no duplicate by Contains and reports every change
    /// through one CollectionChanged event. The event carries separate added and removed lists.
    /// </summary>
    [SaveAsElement]
    public class AceMessagesSourcesCollection : AceCollection<AceMessageSource>
    {
        #region Публичные события

        #region CollectionChanged

        public event SourcesCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Raised even when both lists are empty, for example by ClearItems on an empty collection.
        /// The groups collection below skips that case.
        /// </summary>
        private void OnCollectionChanged(List<AceMessageSource> added, List<AceMessageSource> removed)
        {
            if (CollectionChanged != null)
                CollectionChanged(this, new SourcesCollectionChangedEventArgs(added, removed));
        }

        #endregion CollectionChanged		

        #endregion Публичные события

        #region Публичные методы

        #region AddRange

        /// <summary>
        /// Appends each source not already present and raises one event for the whole batch. It
        /// calls base.InsertItem directly to skip the per-item event of the override. Example:
        /// current {A}, sources [A, B, B] gives {A, B} and one event with added [B], since the
        /// second B is caught by Contains. A null or empty list does nothing.
        /// </summary>
        public void AddRange(List<AceMessageSource> sources)
        {
            if (sources == null || sources.Count == 0)
                return;

            var added = new List<AceMessageSource>();
            foreach (AceMessageSource ms in sources)
                if (!Contains(ms))
                {
                    base.InsertItem(Count, ms);
                    added.Add(ms);
                }
            if (added.Count > 0)
                OnCollectionChanged(added, null);
        }

        #endregion AddRange

        #region RemoveRange

        /// <summary>
        /// Removes each listed source that is present, through base.RemoveItem so no per-item event
        /// fires, then raises one event with every source actually removed. Sources not found are
        /// ignored.
        /// </summary>
        public void RemoveRange(List<AceMessageSource> sources)
        {
            if (sources == null || sources.Count == 0)
                return;

            var removed = new List<AceMessageSource>();
            foreach (AceMessageSource ms in sources)
            {
                int idx = IndexOf(ms);
                if (idx != -1)
                {
                    base.RemoveItem(idx);
                    removed.Add(ms);
                }
            }
            if (removed.Count > 0)
                OnCollectionChanged(null, removed);
        }

        #endregion RemoveRange

        #region Copy

        /// <summary>
        /// Shallow copy: the new collection holds the same source instances. Add goes through the
        /// overridden InsertItem, so its events fire on the new collection, which has no handlers
        /// yet.
        /// </summary>
        public AceMessagesSourcesCollection Copy()
        {
            var amsc = new AceMessagesSourcesCollection();
            foreach (AceMessageSource ams in this)
                amsc.Add(ams);
            return amsc;
        }

        #endregion Copy

        #endregion Публичные методы

        #region Защищенные методы

        #region InsertItem

        /// <summary>
        /// Silently ignores an item that Contains already finds, so Add and Insert never create a
        /// duplicate; otherwise it inserts and reports the single item as added.
        /// </summary>
        protected override void InsertItem(int index, AceMessageSource item)
        {
            if (Contains(item))
                return;

            var added = new List<AceMessageSource>();
            added.Add(item);
            base.InsertItem(index, item);
            OnCollectionChanged(added, null);
        }

        #endregion InsertItem

        #region RemoveItem

        /// <summary>
        /// Reads the item before removing it, because after base.RemoveItem the index refers to a
        /// different item or is out of range.
        /// </summary>
        protected override void RemoveItem(int index)
        {
            var removed = new List<AceMessageSource>();

            AceMessageSource item = this[index];
            removed.Add(item);

            base.RemoveItem(index);
            OnCollectionChanged(null, removed);
        }

        #endregion RemoveItem

        #region ClearItems

        /// <summary>
        /// Snapshots the contents before clearing so the event can report every removed source.
        /// </summary>
        protected override void ClearItems()
        {
            var removed = new List<AceMessageSource>(this);

            base.ClearItems();
            OnCollectionChanged(null, removed);
        }

        #endregion ClearItems

        #region SetItem

        /// <summary>
        /// Replacing an item is reported as one event with the new item added and the old one
        /// removed. Unlike InsertItem it does not check for duplicates.
        /// </summary>
        protected override void SetItem(int index, AceMessageSource item)
        {
            var added = new List<AceMessageSource>();
            var removed = new List<AceMessageSource>();
            AceMessageSource oldItem = this[index];
            added.Add(item);
            removed.Add(oldItem);

            base.SetItem(index, item);
            OnCollectionChanged(added, removed);
        }

        #endregion SetItem

        #endregion Защищенные методы

        #region Equals

        /// <summary>
        /// Order-insensitive comparison: equal counts and every item of this collection found in
        /// the other. Example: [A, B] equals [B, A], but not [A, C].
        /// </summary>
        public override bool Equals(object obj)
        {
            var src = obj as AceMessagesSourcesCollection;
            if (src == null)
                return false;
            if (src.Count != Count)
                return false;
            foreach (AceMessageSource item in Items)
                if (!src.Contains(item))
                    return false;
            return true;
        }

        #endregion Equals

        #region LoadFromElement

        /// <summary>
        /// Rebuilds the contents from child elements and ignores text, comment and other
        /// non-element nodes. A SourceId attribute is used as it stands. Without one, the older Id
        /// attribute is normalised; a value starting with "news" in any case becomes "5", and
        /// anything not made only of digits is skipped. Ids the manager cannot resolve are skipped,
        /// and Add keeps duplicates out and raises one event per source added. Existing items are
        /// not cleared first.
        /// </summary>
        public override void LoadFromElement(XmlElement xmlElement)
        {
            foreach (XmlNode node in xmlElement.ChildNodes)
            {
                if (node.NodeType != XmlNodeType.Element)
                    continue;

                XmlAttribute attr = node.Attributes["SourceId"];
                if (attr == null)
                {
                    attr = node.Attributes["Id"];
                    if (attr == null)
                        continue;

                    // This step changes the attribute in the loaded XML document itself, not a
                    // copy.
                    attr.Value += (rx)@"^rss:(\d+)" / "$1";
                    if (attr.Value.ToLower().StartsWith("news"))
                        attr.Value = "5";

                    if (!Regex.Match(attr.Value, @"^\d+$").Success)
                        continue;
                }

                // Resolves the id to the manager's own instance, so loaded collections share
                // source objects with the rest of the application.
                AceMessageSource ms = AceMessagesManager.Instance.GetMessageSource(attr.Value);
                if (ms != null)
                    Add(ms);
            }
        }

        #endregion LoadFromElement
    }

    #endregion [public] class AceMessagesSourcesCollection : AceCollection<AceMessageSource>

    #region [public] class AceMessagesSourcesGroup : MziObject

    /// <summary>
    /// A named group of message sources for one message type. It can hold nested groups, so it
    /// forms a tree.
    /// </summary>
    [SaveAsElement]
    public class AceMessagesSourcesGroup : MziObject
    {
        #region Поля

        #region [private] AceMessagesSourcesGroupsCollection m_SubGroups;

        /// <summary>
        /// Created eagerly; the internal setter ignores null, so SubGroups is never null.
        /// </summary>
        private AceMessagesSourcesGroupsCollection m_SubGroups = new AceMessagesSourcesGroupsCollection();

        #endregion [private] AceMessagesSourcesGroupsCollection m_SubGroups;

        #region [private] AceMessagesSourcesCollection m_Sources;

        /// <summary>
        /// Same rule as m_SubGroups: created eagerly and never replaced by null.
        /// </summary>
        private AceMessagesSourcesCollection m_Sources = new AceMessagesSourcesCollection();

        #endregion [private] AceMessagesSourcesCollection m_Sources;

        #endregion Поля

        #region Конструкторы

        /// <summary>
        /// The message type can be set only here.
        /// </summary>
        public AceMessagesSourcesGroup(string name, LanralinMessageType mt)
        {
            Name = name;
            MessageType = mt;
        }

        #endregion Конструкторы

        #region Свойства

        #region [public] string Name { get; }

        [Saveable]
        public string Name { get; set; }

        #endregion [public] string Name { get; }

        #region [public] AceMessagesSourcesGroupsCollection SubGroups { get; }

        /// <summary>
        /// Internal setter: null is ignored and the current collection is kept. Replacing the
        /// collection keeps any handlers on the old instance, not the new one.
        /// </summary>
        [Saveable]
        public AceMessagesSourcesGroupsCollection SubGroups
        {
            get { return m_SubGroups; }
            internal set
            {
                if (value == null)
                    return;
                m_SubGroups = value;
            }
        }

        #endregion [public] AceMessagesSourcesGroupsCollection SubGroups { get; }

        #region [public] AceMessagesSourcesCollection Sources { get; }

        /// <summary>
        /// Follows the same null-ignoring rule as SubGroups.
        /// </summary>
        [Saveable]
        public AceMessagesSourcesCollection Sources
        {
            get { return m_Sources; }
            internal set
            {
                if (value == null)
                    return;
                m_Sources = value;
            }
        }

        #endregion [public] AceMessagesSourcesCollection Sources { get; }

        #region [public] LanralinMessageType MessageType { get; }

        /// <summary>
        /// Not marked Saveable, so it is not written with the group.
        /// </summary>
        public LanralinMessageType MessageType { get; private set; }

        #endregion [public] LanralinMessageType MessageType { get; }

        #endregion Свойства
    }

    #endregion [public] class AceMessagesSourcesGroup : MziObject

    #region [public] class AceMessagesSourcesGroupsCollection : AceCollection<AceMessagesSourcesGroup>

    /// <summary>
    /// A collection of groups. Unlike the sources collection, it allows the same group more than
    /// once and raises one event per added item.
    /// </summary>
    [SaveAsElement]
    public class AceMessagesSourcesGroupsCollection : AceCollection<AceMessagesSourcesGroup>
    {
        #region Публичные события

        #region CollectionChanged

        public event GroupsCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Raises the event only when at least one list is non-empty, so clearing an empty
        /// collection stays silent.
        /// </summary>
        private void OnCollectionChanged(List<AceMessagesSourcesGroup> added, List<AceMessagesSourcesGroup> removed)
        {
            if (CollectionChanged != null)
            {
                if ((added != null && added.Count > 0) || (removed != null && removed.Count > 0))
                    CollectionChanged(this, new GroupsCollectionChangedEventArgs(added, removed));
            }
        }

        #endregion CollectionChanged	

        #endregion Публичные события

        #region Публичные методы

        #region AddRange

        /// <summary>
        /// Adds each group through Add, raising one event per group. A null argument throws when it
        /// is enumerated.
        /// </summary>
        public void AddRange(AceMessagesSourcesGroupsCollection groupsCollection)
        {
            foreach (AceMessagesSourcesGroup asg in groupsCollection)
                Add(asg);
        }

        #endregion AddRange

        #endregion Публичные методы

        #region Защищенные методы

        #region InsertItem

        /// <summary>
        /// No Contains check here, unlike AceMessagesSourcesCollection.InsertItem.
        /// </summary>
        protected override void InsertItem(int index, AceMessagesSourcesGroup item)
        {
            var added = new List<AceMessagesSourcesGroup>();
            added.Add(item);
            base.InsertItem(index, item);
            OnCollectionChanged(added, null);
        }

        #endregion InsertItem

        #region RemoveItem

        /// <summary>
        /// Captures the item before removal so it can be reported afterwards.
        /// </summary>
        protected override void RemoveItem(int index)
        {
            var removed = new List<AceMessagesSourcesGroup>();

            AceMessagesSourcesGroup item = this[index];
            removed.Add(item);

            base.RemoveItem(index);
            OnCollectionChanged(null, removed);
        }

        #endregion RemoveItem

        #region ClearItems

        /// <summary>
        /// Copies the contents first so the removed list survives base.ClearItems.
        /// </summary>
        protected override void ClearItems()
        {
            var removed = new List<AceMessagesSourcesGroup>(this);

            base.ClearItems();
            OnCollectionChanged(null, removed);
        }

        #endregion ClearItems

        #region SetItem

        /// <summary>
        /// Reported as the new group added and the old group removed, in one event.
        /// </summary>
        protected override void SetItem(int index, AceMessagesSourcesGroup item)
        {
            var added = new List<AceMessagesSourcesGroup>();
            var removed = new List<AceMessagesSourcesGroup>();
            AceMessagesSourcesGroup oldItem = this[index];
            added.Add(item);
            removed.Add(oldItem);

            base.SetItem(index, item);
            OnCollectionChanged(added, removed);
        }

        #endregion SetItem

        #endregion Защищенные методы

        #region Equals

        /// <summary>
        /// Same order-insensitive rule as the sources collection. With duplicates it checks
        /// membership only, so [A, A] equals [A, B].
        /// </summary>
        public override bool Equals(object obj)
        {
            var src = obj as AceMessagesSourcesGroupsCollection;
            if (src == null)
                return false;
            if (src.Count != Count)
                return false;
            foreach (AceMessagesSourcesGroup item in Items)
                if (!src.Contains(item))
                    return false;
            return true;
        }

        #endregion Equals
    }

    #endregion [public] class AceMessagesSourcesGroupsCollection : AceCollection<AceMessagesSourcesGroup>

    #region [public] class GroupsCollectionChangedEventArgs : EventArgs

    /// <summary>
    /// Carries the groups added and removed by one change. Neither list is ever null.
    /// </summary>
    public class GroupsCollectionChangedEventArgs : EventArgs
    {
        #region Поля

        #region AddedGroups

        private List<AceMessagesSourcesGroup> m_AddedGroups;

        #endregion AddedGroups

        #region RemovedGroups

        private List<AceMessagesSourcesGroup> m_RemovedGroups;

        #endregion RemovedGroups

        #endregion Поля

        #region Конструкторы

        public GroupsCollectionChangedEventArgs(List<AceMessagesSourcesGroup> addedGroups,
                                                List<AceMessagesSourcesGroup> removedGroups)
        {
            // Null is replaced by an empty list so handlers can iterate without checking. A
            // non-null list is kept as the same instance.
            if (addedGroups == null)
                m_AddedGroups = new List<AceMessagesSourcesGroup>();
            else
                m_AddedGroups = addedGroups;
            if (removedGroups == null)
                m_RemovedGroups = new List<AceMessagesSourcesGroup>();
            else
                m_RemovedGroups = removedGroups;
        }

        #endregion Конструкторы

        #region Свойства

        #region AddedGroups

        public List<AceMessagesSourcesGroup> AddedGroups
        {
            get { return m_AddedGroups; }
        }

        #endregion AddedGroups

        #region RemovedGroups

        public List<AceMessagesSourcesGroup> RemovedGroups
        {
            get { return m_RemovedGroups; }
        }

        #endregion RemovedGroups

        #endregion Свойства
    }

    #endregion [public] class GroupsCollectionChangedEventArgs : EventArgs

    #region [public] class SourcesCollectionChangedEventArgs : EventArgs

    /// <summary>
    /// Same contract as GroupsCollectionChangedEventArgs, for sources: both lists are non-null, and
    /// a given list is kept as the same instance.
    /// </summary>
    public class SourcesCollectionChangedEventArgs : EventArgs
    {
        #region Поля

        #region AddedSources

        private List<AceMessageSource> m_AddedSources;

        #endregion AddedSources

        #region RemovedSources

        private List<AceMessageSource> m_RemovedSources;

        #endregion RemovedSources

        #endregion Поля

        #region Конструкторы

        public SourcesCollectionChangedEventArgs(List<AceMessageSource> addedSources, List<AceMessageSource> removedSources)
        {
            if (addedSources == null)
                m_AddedSources = new List<AceMessageSource>();
            else
                m_AddedSources = addedSources;
            if (removedSources == null)
                m_RemovedSources = new List<AceMessageSource>();
            else
                m_RemovedSources = removedSources;
        }

        #endregion Конструкторы

        #region Свойства

        #region AddedSources

        public List<AceMessageSource> AddedSources
        {
            get { return m_AddedSources; }
        }

        #endregion AddedSources

        #region RemovedSources

        public List<AceMessageSource> RemovedSources
        {
            get { return m_RemovedSources; }
        }

        #endregion RemovedSources

        #endregion Свойства
    }

    #endregion [public] class SourcesCollectionChangedEventArgs : EventArgs

    #region [public] class RelatedItemsDoubleClickEventArgs : EventArgs

    /// <summary>
    /// Immutable pair of the message that was double-clicked and the flag passed as controlClicked.
    /// </summary>
    public class RelatedItemsDoubleClickEventArgs : EventArgs
    {
        #region Свойства

        #region Message

        public LanralinMessage Message { get; private set; }

        #endregion Message

        #region ControlClicked

        public bool ControlClicked { get; private set; }

        #endregion ControlClicked

        #endregion Свойства

        #region Конструкторы

        public RelatedItemsDoubleClickEventArgs(LanralinMessage message, bool controlClicked)
        {
            Message = message;
            ControlClicked = controlClicked;
        }

        #endregion Конструкторы
    }

    #endregion [public] class RelatedItemsDoubleClickEventArgs : EventArgs

    /// <summary>
    /// Static helpers that write a text to the log and show it in a MessageBox with an OK button
    /// and an exclamation icon.
    /// </summary>
    public class SystemMessage
    {
        /// <summary>
        /// Published message and exception info to log and MessageBox
        /// </summary>
        /// <param name="caption">Message title/caption</param>
        /// <param name="ex">Exception to log</param>
        /// <param name="textfmt">Message log text</param>
        /// <param name="args">Message log  text args</param>
        public static void PublishException(string caption, Exception ex, string textfmt, params object[] args)
        {
            // Builds the shown text from the formatted line plus a newline (only when textfmt is
            // given), then ex.Message. Example: textfmt "File {0}", args "a.xml", ex.Message
            // "denied" shows "File a.xml", a line break, then "denied". The log entry gets caption
            // and "\n" in front of that text. A null ex throws at ex.Message.
            string message = null;
            AceLogger.WriteException(ex, message);
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(textfmt))
            {
                sb.AppendFormat(textfmt, args);
                sb.AppendLine();
            }
            sb.Append(ex.Message);
            AceLogger.WriteException(ex, string.Format("{0}\n{1}", caption, sb.ToString()));
            MessageBox.Show(
                    sb.ToString(),
                    caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }


        /// <summary>
        /// If textfmt is null or empty, args are ignored and message stays null for both the log
        /// and the MessageBox. A format string whose placeholders exceed args throws
        /// FormatException before anything is logged.
        /// </summary>
        public static void PublishError(string caption, string textfmt, params object[] args)
        {
            string message = null;
            if (!string.IsNullOrEmpty(textfmt))
            {
                message = string.Format(textfmt, args);
            }
            AceLogger.WriteError(message);
            MessageBox.Show(
                    message,
                    caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        /// <summary>
        /// Same flow as PublishError, but it writes through Logger.WriteWarning instead of
        /// AceLogger.
        /// </summary>
        public static void PublishWarring(string caption, string textfmt, params object[] args)
        {
            string message = null;
            if (!string.IsNullOrEmpty(textfmt))
            {
                message = string.Format(textfmt, args);
            }
            Logger.WriteWarning(message);
            MessageBox.Show(
                    message,
                    caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
    }
    /// <summary>
    /// Shows a borderless notice with the given text followed by " ..." centred on every screen,
    /// until Close is called.
    /// </summary>
    public class NotifyMessage
    {
        #region Поля

        #region m_BaseText

        private string m_BaseText;

        #endregion m_BaseText

        #region m_Notifiers

        /// <summary>
        /// Sized from the screen count when the object is created; the constructor fills one slot
        /// per screen in the same order.
        /// </summary>
        private Form[] m_Notifiers = new Form[Screen.AllScreens.Length];

        #endregion m_Notifiers

        #endregion Поля

        #region Конструкторы

        /// <summary>
        /// Creates and shows one form per screen at once, so constructing the object puts the
        /// notice on screen.
        /// </summary>
        public NotifyMessage(string text)
        {
            m_BaseText = text;

            int i = 0;
            foreach (Screen scr in Screen.AllScreens)
            {
                m_Notifiers[i] = new Form();
                Form frm = m_Notifiers[i];
                frm.FormBorderStyle = FormBorderStyle.None;
                frm.Size = new Size(180, 50);
                // Centres the 180x50 form in the screen bounds. Example: bounds Left 1920, Width
                // 1280, Top 0, Height 1024 give x = 1920 + 640 - 90 = 2470 and y = 0 + 512 - 25 =
                // 487.
                frm.Location = new Point(scr.Bounds.Left + scr.Bounds.Width / 2 - m_Notifiers[i].Width / 2,
                                          scr.Bounds.Top + scr.Bounds.Height / 2 - m_Notifiers[i].Height / 2);
                frm.RightToLeft = RightToLeft.Yes;
                frm.ShowInTaskbar = false;
                // Manual start position makes Show keep the computed Location instead of choosing
                // its own.
                frm.StartPosition = FormStartPosition.Manual;

                var lbl = new Label();
                lbl.BorderStyle = BorderStyle.Fixed3D;
                // The label fills the whole form and uses the form's back colour, so only the 3D
                // border frames the centred text.
                lbl.BackColor = frm.BackColor;
                lbl.TextAlign = ContentAlignment.MiddleCenter;
                lbl.Dock = DockStyle.Fill;
                lbl.AutoSize = false;
                lbl.Text = m_BaseText + " ...";

                frm.Controls.Add(lbl);

                frm.Show();

                i++;
            }

            // Forces an immediate repaint after showing, so the text is drawn before the caller
            // goes on.
            Refresh();
        }

        #endregion Конструкторы

        #region Публичные методы

        #region Close

        /// <summary>
        /// Closes every notice form. The object has no way to show them again, so it is done after
        /// this.
        /// </summary>
        public void Close()
        {
            foreach (Form frm in m_Notifiers)
                frm.Close();
        }

        #endregion Close

        #region Refresh

        /// <summary>
        /// Brings each form to the front and repaints it at once. Useful while the UI thread is
        /// busy and normal paint messages would be delayed.
        /// </summary>
        public void Refresh()
        {
            foreach (Form frm in m_Notifiers)
            {
                frm.BringToFront();
                frm.Refresh();
            }
        }

        #endregion Refresh

        #endregion Публичные методы
    }
}
