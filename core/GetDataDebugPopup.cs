/*
 * Debug form that looks up one item and field pair through the shared NorvaNoServer instance and
 * shows the serving provider, the value and its runtime type. Each combo box is refilled when it
 * drops down and when its text changes: three or more typed characters run a server search, while
 * fewer show earlier picks followed by a fixed set of common entries. A pick is accepted only when
 * OnItemSelected or OnFieldSelected finds a name for its symbol. An accepted pick is also stored
 * at the front of the latest list. Check reads both picks and fills the result labels, and Reset
 * clears the server's provider cache before checking again.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lanralin.Core
{
    public partial class GetDataDebugPopup : System.Windows.Forms.Form
    {
        /// <summary>
        /// One combo box entry. Symbol is what is sent to the server, and Name is only for display.
        /// </summary>
        class SearchItem
        {
            public SearchItem(string symbol, string name)
            {
                Symbol = symbol;
                Name = name;
            }

            public string Name { get; set; }

            public string Symbol { get; set; }

            public override string ToString()
            {
                // A symbol whose lookup found no name, such as a common entry with a null Name, is
                // listed by its bare symbol.
                return Name ?? Symbol;
            }
        }

        /// <summary>
        /// The "Common" lists are filled once in the constructor. The "Latest" lists gain an entry
        /// at index 0 on every accepted pick, so the newest pick comes first.
        /// </summary>
        private List<SearchItem> m_CommonFields = new List<SearchItem>();
        private List<SearchItem> m_LatestFields = new List<SearchItem>();
        private List<SearchItem> m_CommonItems = new List<SearchItem>();
        private List<SearchItem> m_LatestItems = new List<SearchItem>();

        public GetDataDebugPopup()
        {
            InitializeComponent();

            // Names are looked up once, when the form is built, through the null-conditional call.
            // A symbol the server does not know keeps a null Name and is shown by its symbol.
            m_CommonFields.AddRange(
                new[] { "last", "base", "updatetime", "name", "volume", "tradescount" }
                    .Select(x => new SearchItem(x, NorvaNoServer.Instance.GetFieldInfo(x)?.Name)));
            m_CommonItems.AddRange(
                new[] { "629014", "230011", "662577", "9999012", "9999020" }
                    .Select(x => new SearchItem(x, NorvaNoServer.Instance.GetItemInfo(x)?.Name)));
        }

        private void button1_Click(object sender, System.EventArgs e)
        {
            // Both lists are closed first so that neither stays open over the results.
            m_ItemCombo.DroppedDown = m_FieldCombo.DroppedDown = false;

            string user = m_User.Text;
            string itemSymbol = GetChosen(m_ItemCombo)?.Symbol;
            string fieldSymbol = GetChosen(m_FieldCombo)?.Symbol;

            // Providers for the item are shown even when no field is chosen. Only the value rows
            // need both.
            if (!string.IsNullOrEmpty(itemSymbol))
            {
                var providers = NorvaNoServer.Instance.GetProviders(itemSymbol);
                m_ItemProvider.Text = string.Join(",", providers);
            }
            else
            {
                m_ItemProvider.Text = "***";
            }

            // Without both symbols, the provider, value and type labels go back to the "***"
            // placeholder.
            if (string.IsNullOrEmpty(itemSymbol) || string.IsNullOrEmpty(fieldSymbol))
            {
                m_Provider.Text = m_Value.Text = m_ValueType.Text = "***";
                return;
            }

            NorvaNoServer.Instance.GetData("", itemSymbol, fieldSymbol);
            // No provider for the pair ends the check with "NULL" as the provider name.
            ILanralinDataProvider provider = NorvaNoServer.Instance.GetProvider(itemSymbol, fieldSymbol);

            if (provider == null)
            {
                m_Provider.Text = "NULL";
                m_Value.Text = m_ValueType.Text = "***";
                return;
            }

            m_Provider.Text = provider.GetName();
            // The value is read with the text of the disabled User box, wrapped as new Item and
            // Field objects built from the chosen symbols.
            object value = provider.GetData(user, new Item(itemSymbol), new Field(fieldSymbol));
            if (value == null)
            {
                m_Value.Text = "NULL";
                m_ValueType.Text = "***";
                return;
            }

            m_Value.Text = value.ToString();
            // FullName shows the namespace-qualified runtime type, for example System.Double
            // rather than Double.
            m_ValueType.Text = value.GetType().FullName;
        }

        /// <summary>
        /// The combo's entry: the selected one, or the one its text shows (Mono's combo box forgets
        /// its selection when the focus leaves it).
        /// </summary>
        private static SearchItem GetChosen(System.Windows.Forms.ComboBox combo)
        {
            return combo.SelectedItem as SearchItem
                ?? combo.Items.OfType<SearchItem>().FirstOrDefault(x => x.ToString() == combo.Text);
        }

        /// <summary>
        /// Clears the server's provider cache and then runs the same steps as Check. The provider
        /// shown after Reset is therefore looked up again, not reused from the cache.
        /// </summary>
        private void button2_Click(object sender, System.EventArgs e)
        {
            NorvaNoServer.Instance.ClearProvidersCache();
            button1_Click(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// Returns "" for empty text or an unknown item. OnItemSelected treats "" as a rejected
        /// pick.
        /// </summary>
        private string GetItemName(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            ItemInfo info = NorvaNoServer.Instance.GetItemInfo(text);
            if (info == null)
                return "";
            return info.Name;
        }

        private string GetFieldName(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            // Uses InternalGetFieldInfo, while the constructor uses GetFieldInfo.
            FieldInfo info = NorvaNoServer.Instance.InternalGetFieldInfo(text);
            if (info == null)
                return "";
            return info.Name;
        }

        private void m_FieldCombo_DropDown(object sender, System.EventArgs e)
        {
            SetFieldslist();
        }

        /// <summary>
        /// Rebuilds the field drop-down from scratch. The result has at most 20 entries before the
        /// typed-text entry may be prepended, so up to 21 in all.
        /// </summary>
        private void SetFieldslist()
        {
            List<FieldInfo> searchResult = new List<FieldInfo>();
            // The server is searched only from three characters on. With "la" the list falls
            // through to the history branch below.
            if (m_FieldCombo.Text.Length > 2)
            {
                var options = FieldSearchOptions.SearchName | FieldSearchOptions.SearchSymbols | FieldSearchOptions.SearchAliases;
                FieldInfo[] fieldInfos = NorvaNoServer.Instance.SearchField(m_User.Text, m_FieldCombo.Text, options);
                searchResult.AddRange(fieldInfos);
            }

            List<SearchItem> fields = new List<SearchItem>();
            if (searchResult.Count > 0)
            {
                fields.AddRange(
                    searchResult.Select(x => new SearchItem(x.Symbol, x.Name))
                    .OrderBy(x =>
                    {
                        // The sort key weights three positions. The latest-list position counts
                        // once, the common-list position is multiplied by the latest count, and
                        // the result position is multiplied by both counts. A position of -1 is
                        // replaced by the list's count. With 3 latest and 6 common entries, an
                        // entry at latest index 1 and absent from the common list gets 1 + 6 × 3 =
                        // 19 before the last term.
                        int commonResult1 = m_LatestFields.IndexOf(x);
                        // A count of 0 is replaced by 1 so the multipliers never become zero.
                        int commonResult1Factor = m_LatestFields.Count > 0 ? m_LatestFields.Count : 1;
                        int commonResult2 = m_CommonFields.IndexOf(x);
                        int commonResult2Factor = m_CommonFields.Count > 0 ? m_CommonFields.Count : 1;
                        int searchResultIndex = fields.IndexOf(x);

                        // Note: The factor assignment here makes sure previous ones are more important than the following ones.
                        int commonResult1Final = commonResult1 < 0 ? commonResult1Factor : commonResult1;
                        int commonResult2Final = commonResult2 < 0 ? commonResult2Factor : commonResult2;
                        return commonResult1Final + commonResult2Final * commonResult1Factor + searchResultIndex * commonResult1Factor * commonResult2Factor;
                    }));
            }
            else
            {
                // History entries come first. Common entries whose symbol is already in that
                // history are skipped, so a recent pick is not listed twice.
                fields.AddRange(m_LatestFields);
                var symbols = new HashSet<string>(fields.Select(x => x.Symbol));
                fields.AddRange(m_CommonFields.Where(x => !symbols.Contains(x.Symbol)));
            }

            const int maxDropdownLength = 20;
            if (fields.Count > maxDropdownLength)
                fields.RemoveRange(maxDropdownLength, fields.Count - maxDropdownLength);

            string searchText = m_FieldCombo.Text;
            if (fields.Where(x => x.Name == searchText).Count() == 0)
            {
                // The typed text is offered as its own entry, with the text as both symbol and
                // name, so a raw symbol can be picked. If it is not a known field, OnFieldSelected
                // rejects it because no name is found.
                fields.Insert(0, new SearchItem(searchText, searchText));
            }

            m_FieldCombo.Items.Clear();
            m_FieldCombo.Items.AddRange(fields.ToArray());
        }

        private void m_FieldCombo_TextChanged(object sender, System.EventArgs e)
        {
            // Text that equals the selected entry's display string comes from a selection, not
            // from typing, so the list is left alone.
            if ((m_FieldCombo.SelectedItem as SearchItem)?.ToString() == m_FieldCombo.Text)
                return;

            SetFieldslist();

            string text = m_FieldCombo.Text;
            // The list opens only from three characters on. The text and the caret at its end are
            // then restored, so typing continues where it was after the items are replaced.
            m_FieldCombo.DroppedDown = text.Length > 2;
            m_FieldCombo.Text = text;
            m_FieldCombo.SelectionStart = text.Length;

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

            // Any typing that clears the selection disables Check until both combos have a
            // selected entry again.
            m_ButtonCheck.Enabled = m_ItemCombo.SelectedItem != null && m_FieldCombo.SelectedItem != null;
        }

        private void m_FieldCombo_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            // Enter accepts the selected entry. With nothing selected it falls back to the only
            // entry, if the list has exactly one.
            if (e.KeyChar == '\r')
            {
                SearchItem item = m_FieldCombo.SelectedItem as SearchItem;

                if (item == null && m_FieldCombo.Items.Count == 1)
                    item = m_FieldCombo.Items[0] as SearchItem;
                if (item != null)
                {
                    OnFieldSelected(item);
                    m_FieldCombo.DroppedDown = false;
                }
            }
        }

        private void OnFieldSelected(SearchItem field)
        {
            if (field == null)
                return;
            // The field name label is filled on every pick. The pick is accepted only if the
            // server returns a non-empty name; otherwise the combo selection and history are left
            // unchanged.
            m_FieldName.Text = GetFieldName(field.Symbol);
            if (m_FieldName.Text != "")
            {
                m_FieldCombo.SelectedItem = field;
                // The stored copy carries the server's name rather than the search result's.
                m_LatestFields.Insert(0, new SearchItem(field.Symbol, m_FieldName.Text));
                m_FieldName.Enabled = true;
                // Check is enabled only if the item combo also resolves to an entry.
                m_ButtonCheck.Enabled = GetChosen(m_ItemCombo) != null;
            }
        }

        private void m_ItemCombo_DropDown(object sender, System.EventArgs e)
        {
            SetItemsList();
        }

        /// <summary>
        /// Mirrors SetFieldslist for items. It uses the item search with its own options and the
        /// item history and common lists.
        /// </summary>
        private void SetItemsList()
        {
            List<ItemInfo> searchResult = new List<ItemInfo>();
            if (m_ItemCombo.Text.Length > 2)
            {
                var options = ItemSearchOptions.SearchName | ItemSearchOptions.SearchSymbols | ItemSearchOptions.SearchInterni;
                ItemSearchInfo[] itemInfos = NorvaNoServer.Instance.Search(m_User.Text, m_ItemCombo.Text, options);
                searchResult.AddRange(itemInfos);
            }

            List<SearchItem> items = new List<SearchItem>();
            if (searchResult.Count > 0)
            {
                items.AddRange(
                    searchResult.Select(x => new SearchItem(x.Symbol, x.Name))
                    .OrderBy(x =>
                    {
                        // Same ranking as for fields: the latest position, plus the common
                        // position times the latest count, plus the result position times both
                        // counts. A missing entry counts as its list's length.
                        int commonResult1 = m_LatestItems.IndexOf(x);
                        int commonResult1Factor = m_LatestItems.Count > 0 ? m_LatestItems.Count : 1;
                        int commonResult2 = m_CommonItems.IndexOf(x);
                        int commonResult2Factor = m_CommonItems.Count > 0 ? m_CommonItems.Count : 1;
                        int searchResultIndex = items.IndexOf(x);

                        // Note: The factor assignment here makes sure previous ones are more important than the following ones.
                        int commonResult1Final = commonResult1 < 0 ? commonResult1Factor : commonResult1;
                        int commonResult2Final = commonResult2 < 0 ? commonResult2Factor : commonResult2;
                        return commonResult1Final + commonResult2Final * commonResult1Factor + searchResultIndex * commonResult1Factor * commonResult2Factor;
                    }));
            }
            else
            {
                items.AddRange(m_LatestItems);
                var symbols = new HashSet<string>(items.Select(x => x.Symbol));
                items.AddRange(m_CommonItems.Where(x => !symbols.Contains(x.Symbol)));
            }

            const int maxDropdownLength = 20;
            if (items.Count > maxDropdownLength)
                items.RemoveRange(maxDropdownLength, items.Count - maxDropdownLength);

            string searchText = m_ItemCombo.Text;
            if (items.Where(x => x.Name == searchText).Count() == 0)
            {
                // Offers the typed text as a raw symbol entry when no listed name matches it
                // exactly.
                items.Insert(0, new SearchItem(searchText, searchText));
            }

            m_ItemCombo.Items.Clear();
            m_ItemCombo.Items.AddRange(items.ToArray());
        }

        private void m_ItemCombo_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                SearchItem item = m_ItemCombo.SelectedItem as SearchItem;

                // Enter with no selection picks the only entry, if the list has exactly one.
                if (item == null && m_ItemCombo.Items.Count == 1)
                    item = m_ItemCombo.Items[0] as SearchItem;

                if (item != null)
                {
                    OnItemSelected(item);
                    m_ItemCombo.DroppedDown = false;
                }
            }
        }

        private void OnItemSelected(SearchItem item)
        {
            if (item == null) return;
            // The item name label shows the server name, or "" for an unknown symbol. Only a
            // non-empty name selects the entry and records it in the item history.
            m_ItemName.Text = GetItemName(item.Symbol);
            if (m_ItemName.Text != "")
            {
                m_ItemCombo.SelectedItem = item;
                m_LatestItems.Insert(0, new SearchItem(item.Symbol, m_ItemName.Text));
                m_ItemName.Enabled = true;
                // Check needs a field that GetChosen can resolve, either by selection or by
                // matching the combo's text.
                m_ButtonCheck.Enabled = GetChosen(m_FieldCombo) != null;
            }
        }

        private void m_ItemCombo_TextChanged(object sender, System.EventArgs e)
        {
            // Skipped when the text is just the selected entry's display string. Otherwise the
            // list is rebuilt, reopened and the typed text restored.
            if ((m_ItemCombo.SelectedItem as SearchItem)?.ToString() == m_ItemCombo.Text)
                return;

            SetItemsList();

            string text = m_ItemCombo.Text;
            m_ItemCombo.DroppedDown = text.Length > 2;
            m_ItemCombo.Text = text;
            m_ItemCombo.SelectionStart = text.Length;

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

            // Both combos need a selected entry here. Typed text that only matches an entry does
            // not count.
            m_ButtonCheck.Enabled = m_ItemCombo.SelectedItem != null && m_FieldCombo.SelectedItem != null;
        }

        private void m_ItemCombo_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Picking from the list goes through the same name check and history update as
            // pressing Enter.
            OnItemSelected(m_ItemCombo.SelectedItem as SearchItem);
        }

        private void m_FieldCombo_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Clicking a field entry runs the same acceptance path as pressing Enter.
            OnFieldSelected(m_FieldCombo.SelectedItem as SearchItem);
        }
    }
}
