/*
 * A WPF control that shows an XML parameter document as a tree (paramsTree) beside a list
 * (ParamList) of the "param" children of the selected tree element, and writes user edits back
 * into that XML. Selecting, expanding or collapsing a tree node rebinds the list. A committed text
 * edit or combo choice updates the matching "param" in the selected element, pushes the value or
 * selected index down through nested "key" elements, then walks up the ancestors to recompute
 * their combined values and selections. After each edit it raises ParameterValueChanged with the
 * param id. IconConverter turns a bound value into a tree icon loaded from PNG files.
 */
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Input;
using System;
using System.Xml;
using System.Windows.Data;
using System.Globalization;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Solvelin.Ace.Util;
using System.Collections;
namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Interaction logic for ParamTree.xaml
    /// </summary>
    public partial class ParamTree : UserControl
    {
        /// <summary>
        /// Set only when the text changes while its TextBox has focus, and cleared when the edit is
        /// committed, so a Return followed by losing focus commits one time only.
        /// </summary>
        private bool m_ParamValueTextChanged;
        /// <summary>
        /// Tracks whether a parameter TextBox has focus; GotFocus sets it, LostFocus clears it, and
        /// IsTextBoxFocused exposes it.
        /// </summary>
        private bool m_IsTextBoxFocused;
        /// <summary>
        /// Guards combo_SelectionChanged against re-entry while the XML updates it starts are still
        /// running.
        /// </summary>
        private bool inComboProccess;

        /// <summary>
        /// Raised with the param id after a text or combo edit has been written into the XML.
        /// </summary>
        public event ParameterChanged ParameterValueChanged;
        /// <summary>
        /// Raised from the label handlers Label_MouseDown and Label_MouseUp with the original
        /// sender and arguments, so a host can react to presses on a parameter's label.
        /// </summary>
        public event MouseButtonEventHandler ParamLabelMouseDown;
        public event MouseButtonEventHandler ParamLabelMouseUp;
        /// <summary>
        /// Kept by the combo DropDownOpened and DropDownClosed handlers and exposed through
        /// IsComboOpen.
        /// </summary>
        private bool m_IsComboOpen;

        public ParamTree()
        {
            InitializeComponent();
            // The first tree item can only be expanded once containers exist, so ExpandMainTree
            // waits for Loaded.
            Loaded += ParamTree_Loaded;
            // Hands the list's mouse and drag-feedback events to this control's matching On...
            // methods, so they are handled as if they happened on the control.
            ParamList.MouseMove += ParamList_MouseMove;
            ParamList.MouseLeave += ParamList_MouseLeave;
            ParamList.MouseUp += ParamList_MouseUp;
            ParamList.MouseDown += ParamList_MouseDown;
            ParamList.GiveFeedback += ParamList_GiveFeedback;
        }

        /// <summary>
        /// Clears the resource dictionary and brushes and sets the paramsTree and ParamList
        /// references to null. ExpandMainTree and DockPanel_SizeChanged check paramsTree for null,
        /// so they return early after this call.
        /// </summary>
        public void Dispose()
        {
            Resources.Clear();
            if (paramsTree != null)
            {
                paramsTree.Background = null;
                paramsTree.Foreground = null;
            }
            paramsTree = null;
            if (ParamList != null)
            {
                ParamList.Background = null;
                ParamList.Foreground = null;
            }
            ParamList = null;
            Background = null;
            Foreground = null;
        }

        private void ParamList_MouseDown(object sender, MouseButtonEventArgs e)
        {
            OnMouseDown(e);
        }

        private void ParamList_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            OnGiveFeedback(e);
        }

        private void ParamList_MouseUp(object sender, MouseButtonEventArgs e)
        {
            OnMouseUp(e);
        }

        private void ParamList_MouseLeave(object sender, MouseEventArgs e)
        {
            OnMouseLeave(e);
        }

        private void ParamList_MouseMove(object sender, MouseEventArgs e)
        {
            OnMouseMove(e);
        }

        private void Label_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ParamLabelMouseDown != null)
                ParamLabelMouseDown(sender, e);
        }

        private void Label_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (ParamLabelMouseUp != null)
                ParamLabelMouseUp(sender, e);
        }

        /// <summary>
        /// Finds the parameter row under a screen point given in System.Drawing coordinates and
        /// returns its "id" and "header" attributes. It returns false when the list is hidden, when
        /// the hit element is not a TextBlock, or when the row is not bound to an attribute of a
        /// "param" element.
        /// </summary>
        public bool GetParamIdUnder(System.Drawing.Point p, out string paramId, out string paramName)
        {
            paramId = paramName = null;
            if (!ParamList.IsVisible)
                return false;
            // PointFromScreen converts the screen point into list coordinates, and InputHitTest
            // returns the topmost element there; only a TextBlock is accepted.
            var textBlock = ParamList.InputHitTest(ParamList.PointFromScreen(new Point(p.X, p.Y))) as TextBlock;
            if (textBlock == null)
                return false;

            // Each row's TextBlock has an XmlAttribute as its data context, and the attribute's
            // OwnerElement is the param element itself.
            var rowContext = textBlock.DataContext as XmlAttribute;
            if (rowContext == null)
                return false;

            var paramNode = rowContext.OwnerElement;
            if (paramNode == null)
                return false;
            if (paramNode.Name != "param")
                return false;

            // Both attributes are read without a null check, so any "param" element hit here must
            // carry "id" and "header".
            paramId = paramNode.Attributes["id"].Value;
            paramName = paramNode.Attributes["header"].Value;
            return true;
        }

        /// <summary>
        /// Same hit test as the first overload, but it returns the param id, the enclosing "calc"
        /// element's id, and the slash-joined path of "key" ids between them.
        /// </summary>
        public bool GetParamIdUnder(System.Drawing.Point p, out string paramGroupId, out string paramPath, out string paramId)
        {
            paramGroupId = null;
            paramId = paramPath = null;

            var textBlock = ParamList.InputHitTest(ParamList.PointFromScreen(new Point(p.X, p.Y))) as TextBlock;
            if (textBlock == null)
                return false;

            var rowContext = textBlock.DataContext as XmlAttribute;
            if (rowContext == null)
                return false;

            var paramNode = rowContext.OwnerElement;
            if (paramNode == null)
                return false;

            if (paramNode.Name != "param")
                return false;

            paramId = paramNode.Attributes["id"].Value;
            // paramPath is filled in by the recursive walk. It stays null when no "key" lies
            // between the param and its "calc".
            paramGroupId = GetParamGroupId(paramNode, ref paramPath);
            return true;
        }

        /// <summary>
        /// Walks up the ancestors of curNode, prepending each "key" id to paramPath, and returns
        /// the id of the first "calc" ancestor, or null if the root is reached first. For example,
        /// calc(C) &gt; key(A) &gt; key(B) &gt; param gives the path "A/B" and returns "C"; the id
        /// of the calc itself never goes into the path.
        /// </summary>
        private string GetParamGroupId(XmlNode curNode, ref string paramPath)
        {
            if (curNode.Name == "key")
            {
                if (String.IsNullOrEmpty(paramPath))
                    paramPath = curNode.Attributes["id"].Value;
                else
                    paramPath = string.Format("{0}/{1}", curNode.Attributes["id"].Value, paramPath);
            }
            var parentNode = curNode.ParentNode;
            if (parentNode == null)
                return null;
            // The check is made on the parent before recursing, so a "calc" ends the walk and is
            // not itself added to the path.
            if (parentNode.Name == "calc")
                return parentNode.Attributes["id"].Value;
            return GetParamGroupId(curNode.ParentNode, ref paramPath);
        }


        private void ParamTree_Loaded(object sender, RoutedEventArgs e)
        {
            ExpandMainTree();
        }

        /// <summary>
        /// Expands and selects the first root item. Selecting it fires SelectedItemChanged, which
        /// binds the list. It returns quietly if the tree is gone or its first container has not
        /// been generated yet.
        /// </summary>
        public void ExpandMainTree()
        {
            if (paramsTree == null)
                return;

            var generator = paramsTree.ItemContainerGenerator;

            if (generator == null)
                return;

            var container = generator.ContainerFromIndex(0) as TreeViewItem;

            if (container == null)
                return;
            container.IsExpanded = true;
            container.IsSelected = true;
        }

        private void ParamTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            RefreshBinding();
        }

        /// <summary>
        /// Binds the list to the direct "param" children of the selected tree element. With nothing
        /// selected the list is emptied; a selected item that is not an XmlElement leaves the
        /// current list as it is.
        /// </summary>
        public void RefreshBinding()
        {
            if (paramsTree.SelectedItem == null)
            {
                ParamList.ItemsSource = null;
                return;
            }
            var item = paramsTree.SelectedItem as XmlElement;
            if (item == null)
                return;

            string strExpression = "param";

            // SelectNodes with the relative path "param" returns only direct children, not params
            // nested in deeper "key" elements.
            XmlNodeList xnList = item.SelectNodes(strExpression);

            ParamList.ItemsSource = xnList;
        }

        /// <summary>
        /// Applies a combo index chosen for paramId to the element currently selected in the tree.
        /// </summary>
        public void UpdateSelectedIndexValue(int selectedIndex, string paramId)
        {
            var selectedXML = paramsTree.SelectedItem as XmlElement;
            UpdateSelectedIndexValue(selectedXML, selectedIndex, paramId);
        }
        // update others_ כאשר משנים פרמטר בודד
        private void UpdateParentParamValue(XmlElement xmlElement, string paramId)
        {
            // Recomputes the combined value of paramId one level up, then recurses toward the
            // root. It takes the selected option values of the matching params in the parent's
            // "key" children and joins them: "5","5" becomes "5", and "5","7" becomes "5, 7". That
            // text is written into the selected option of the parent's own matching combo param.
            // The walk stops when the parent is the XmlDocument, because that is not an
            // XmlElement.
            if (xmlElement == null)
                return;

            XmlNode parentnode = xmlElement.ParentNode;
            if (parentnode == null)
                return;
            var arrayMth = new ArrayList(); //כל ערכי הפרמטר המבוקש
            string strText = string.Empty;
            int selectedIndex = 0;
            foreach (XmlNode child in parentnode.ChildNodes)
            {
                if (child.Name != "key") // שורש הפרמטרים בחלון
                    continue;
                foreach (XmlNode param in child.ChildNodes)
                {
                    if (param.Name != "param")
                        continue;
                    if (param.Attributes ["id"].Value != paramId)
                        continue;
                    XmlNode paramvalue = param.ChildNodes [0];
                    if (paramvalue.Name == "combo")
                        selectedIndex = Convert.ToInt32(paramvalue.Attributes ["selectedIndex"].Value);
                    // Options past the end are skipped, so a key whose index is out of range adds
                    // nothing to the combined text.
                    if (selectedIndex < paramvalue.ChildNodes.Count)
                    {
                        string val = paramvalue.ChildNodes [selectedIndex].Attributes ["value"].Value;
                        arrayMth.Add(val);
                    }
                }
            }
            // When every sibling holds the same value, the list collapses to one entry so the
            // parent shows that value alone instead of a repeated list.
            if (ValuesAreSame(arrayMth))
            {
                arrayMth.RemoveRange(1, arrayMth.Count - 1);
            }

            foreach (string s in arrayMth)
            {
                if (strText.Length > 0)
                    strText += ", ";
                strText += s;
            }

            foreach (XmlNode param in parentnode.ChildNodes)
            {
                if (param.Name != "param")
                    continue;
                if (param.Attributes ["id"].Value != paramId)
                    continue;
                XmlNode paramvalue = param.ChildNodes [0];
                if (paramvalue.Name == "combo")
                {
                    var val = paramvalue.Attributes ["selectedIndex"].Value;
                    paramvalue.ChildNodes [Convert.ToInt32(val)].Attributes ["value"].Value = strText;
                }
            }

            UpdateParentParamValue(parentnode as XmlElement, paramId);
        }

        /// <summary>
        /// Returns true when the list has at least one entry and each entry equals the one before
        /// it; an empty list returns false, so nothing is collapsed.
        /// </summary>
        private bool ValuesAreSame(ArrayList list)
        {
            if (list.Count == 0)
                return false;

            string tempval = string.Empty;
            foreach (string s in list)
            {
                if (tempval != s && tempval != string.Empty)
                    return false;
                tempval = s;
            }

            return true;
        }

        // עדכון ציון של פרמטר אחד (לא מאוד מדויק)
        public void UpdateNodesValue(string value, string paramId)
        {
            // Writes the value into the selected option of the matching param directly under the
            // selected tree element. For a non-combo value node, option index 0 is used. Then the
            // value is copied down into nested keys and the ancestors' combined values are
            // rebuilt.
            var selectedXML = paramsTree.SelectedItem as XmlElement;

            int selectedIndex = 0;
            foreach (XmlNode param in selectedXML.ChildNodes)
            {
                if (param.Name != "param")
                    continue;
                if (param.Attributes ["id"].Value != paramId)
                    continue;
                XmlNode paramvalue = param.ChildNodes [0];
                if (paramvalue.Name == "combo")
                {
                    selectedIndex = Convert.ToInt32(paramvalue.Attributes ["selectedIndex"].Value);
                }
                paramvalue.ChildNodes [selectedIndex].Attributes ["value"].Value = value;
            }
            UpdateParamValue(selectedXML, value, paramId);
            UpdateParentParamValue(selectedXML, paramId);
        }


        /// <summary>
        /// Recursively copies value into the selected option of every matching param inside every
        /// "key" descendant of xmlElement. Elements that are not keys are neither changed nor
        /// descended into.
        /// </summary>
        public void UpdateParamValue(XmlElement xmlElement, string value, string paramId)
        {
            if (xmlElement == null)
                return;
            int selectedIndex = 0;
            foreach (XmlNode xmlNode in xmlElement.ChildNodes)
            {
                if (xmlNode.Name != "key")
                    continue;
                foreach (XmlNode param in xmlNode.ChildNodes)
                {
                    if (param.Name != "param")
                        continue;
                    if (param.Attributes ["id"].Value != paramId)
                        continue;
                    XmlNode paramvalue = param.ChildNodes [0];
                    if (paramvalue.Name == "combo")
                    {
                        selectedIndex = Convert.ToInt32(paramvalue.Attributes ["selectedIndex"].Value);
                    }
                    paramvalue.ChildNodes [selectedIndex].Attributes ["value"].Value = value;
                }
                UpdateParamValue(xmlNode as XmlElement, value, paramId);
            }
        }


        // need to set all son's selectedIdex = parent index...
        public void UpdateSelectedIndexValue(XmlElement xmlElement, int selectedIndex, string paramId)
        {
            // The order matters. First the element's own "down" value is rebuilt if that option
            // was chosen. Next the index is pushed into the descendants. Then the ancestors'
            // indices are reconciled. Last, the ancestors' combined values are recomputed from the
            // updated children.
            UpdateElementSelectedDownValues(xmlElement, selectedIndex, paramId);
            UpdateSelectedIndexChildren(xmlElement, selectedIndex, paramId);
            UpdateParentSelectedIndexValue(xmlElement, paramId);
            UpdateParentParamValue(xmlElement, paramId);
        }

        /// <summary>
        /// For a "key" or "calc" element whose own matching param now points at the option with id
        /// "down", rebuilds that param's value from its child keys. Passing the param makes
        /// UpdateParentParamValue treat xmlElement as the parent. Any exception, such as an
        /// out-of-range index, is swallowed, and the remaining steps still run.
        /// </summary>
        private void UpdateElementSelectedDownValues(XmlElement xmlElement, int selectedIndex, string paramId)
        {
            try
            {
                if (xmlElement.Name != "key" && xmlElement.Name != "calc")
                    return;
                foreach (XmlNode param in xmlElement.ChildNodes)
                {
                    if (param.Attributes == null || param.Attributes ["id"].Value != paramId)
                    {
                        continue;
                    }
                    // Only the first param with a matching id is examined; both outcomes leave the
                    // loop.
                    if (param.ChildNodes [0].ChildNodes [selectedIndex].Attributes ["id"].Value != "down")
                    {
                        break;
                    }
                    UpdateParentParamValue(param as XmlElement, paramId);
                    break;
                }
            } catch
            {
            }
        }

        /// <summary>
        /// Sets the combo index of matching params in every nested "key", depth first. An index of
        /// -1 or one past the key's option count leaves that key's index unchanged. Recursion
        /// continues only into keys that contain the param.
        /// </summary>
        public void UpdateSelectedIndexChildren(XmlElement xmlElement, int selectedIndex, string paramId)
        {
            if (xmlElement == null)
                return;
            foreach (XmlNode xmlNode in xmlElement.ChildNodes)
            {
                if (xmlNode.Name != "key")
                    continue;
                bool found = false;

                foreach (XmlNode param in xmlNode.ChildNodes)
                {
                    if (param.Attributes == null)
                        continue;
                    if (param.Attributes ["id"].Value == paramId)
                    {
                        found = true;
                        XmlNode paramvalue = param.ChildNodes [0];
                        if (paramvalue.Name == "combo")
                        {
                            if (selectedIndex != -1)
                            {
                                if (selectedIndex < paramvalue.ChildNodes.Count)
                                    paramvalue.Attributes ["selectedIndex"].Value = selectedIndex.ToString();
                            }
                        }
                    }
                }
                if (found)
                    UpdateSelectedIndexChildren(xmlNode as XmlElement, selectedIndex, paramId);
            }
        }


        /// <summary>
        /// Sets each ancestor's combo index for paramId to match its children. If all child keys
        /// agree, the parent takes that index. Otherwise the parent is pointed at a "down" option,
        /// which is created if missing. It then recurses upward.
        /// </summary>
        private void UpdateParentSelectedIndexValue(XmlElement xmlElement, string paramId)
        {
            if (xmlElement == null)
                return;

            XmlNode parentnode = xmlElement.ParentNode;
            if (parentnode == null)
                return;
            // For example, children at indices 2 and 2 give 2, while 2 and 3 give -1. The result
            // is also -1 when no child key has a matching combo, which sends the parent to "down"
            // as well.
            int siblingsCommonSelectedIndex = ChildernMutualSelectedIndex(parentnode, paramId);


            foreach (XmlNode param in parentnode.ChildNodes)
            {
                if (param.Name != "param")
                    continue;
                if (param.Attributes ["id"].Value != paramId)
                    continue;
                XmlNode paramvalue = param.ChildNodes [0];
                if (paramvalue.Name == "combo")
                {
                    if (siblingsCommonSelectedIndex != -1)
                    {
                        paramvalue.Attributes ["selectedIndex"].Value = siblingsCommonSelectedIndex.ToString();
                    } 
                    else
                    {
                        // GetDownIndex is 1-based and returns 0 when no option has the id "down".
                        int downIndex = GetDownIndex(paramvalue);
                        if (downIndex == 0)
                        {
                            // The new option is a clone of the first option, so it has the same
                            // attributes; its text, "id" and "value" are then overwritten. Its
                            // 1-based position is the new child count, so the index written below
                            // is count minus 1, the last option.
                            paramvalue.AppendChild(paramvalue.ChildNodes [0].Clone());
                            paramvalue.LastChild.InnerText = "מלמטה";
                            paramvalue.LastChild.Attributes ["id"].Value = "down";
                            paramvalue.LastChild.Attributes ["value"].Value = "0";
                            downIndex = paramvalue.ChildNodes.Count;
                        }
                        paramvalue.Attributes ["selectedIndex"].Value = (downIndex - 1).ToString();
                    }
                }
            }

            UpdateParentSelectedIndexValue(parentnode as XmlElement, paramId);

        }

        /// <summary>
        /// Returns the 1-based position of the first child whose "id" attribute is "down", or 0 if
        /// there is none. For example, options (a, b, down) give 3, so the caller's zero-based
        /// index is 2.
        /// </summary>
        private int GetDownIndex(XmlNode comboNode)
        {
            var i = 1;
            foreach (XmlNode child in comboNode)
            {
                if (child.Attributes ["id"].Value == "down")
                    return i;
                i++;
            }
            return 0;
        }

        /// <summary>
        /// Returns the selectedIndex shared by every matching combo param in the "key" children of
        /// parentNode. It returns -1 when they differ or when none is found.
        /// </summary>
        private int ChildernMutualSelectedIndex(XmlNode parentNode, string paramId)
        {
            int commonIndex = -1;
            foreach (XmlNode child in parentNode.ChildNodes)
            {
                if (child.Name != "key")
                {
                    continue;
                }

                foreach (XmlNode param in child.ChildNodes)
                {
                    if (param.Name != "param")
                        continue;
                    if (param.Attributes ["id"].Value != paramId)
                        continue;
                    XmlNode paramvalue = param.ChildNodes [0];
                    if (paramvalue.Name == "combo")
                    {
                        int selectedIndex = Convert.ToInt32(paramvalue.Attributes ["selectedIndex"].Value);
                        if (commonIndex != -1 && commonIndex != selectedIndex)
                        {
                            return -1;
                        }
                        commonIndex = selectedIndex;
                    }
                }
            }
            return commonIndex;
        }

        #region Editor Events

        /// <summary>
        /// Opens the button's own context menu positioned at the button, so a left click shows it.
        /// </summary>
        private void OnBtnClick(object sender, RoutedEventArgs e)
        {
            Button btnSender = sender as Button;
            btnSender.ContextMenu.PlacementTarget = btnSender;
            btnSender.ContextMenu.IsOpen = true;
        }

        private void paramValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text set by binding or code arrives while the box is unfocused and is ignored here,
            // so only user typing is later committed.
            if (!((TextBox)sender).IsFocused)
                return;
            m_ParamValueTextChanged = true;
        }

        /// <summary>
        /// Commits a pending edit when the box loses focus. The Tag holds an XmlAttribute whose
        /// value is the param id.
        /// </summary>
        private void paramValue_LostFocus(object sender, RoutedEventArgs e)
        {
            m_IsTextBoxFocused = false;
            if (m_ParamValueTextChanged)
            {
                var tbox = (TextBox)sender;
                // The flag is cleared before the update so that a later LostFocus or Return does
                // not commit the same text again.
                m_ParamValueTextChanged = false;
                XmlAttribute xmlAtt = tbox.Tag as XmlAttribute;
                UpdateNodesValue(tbox.Text, xmlAtt.Value);
                OnParameterValueChanged(xmlAtt.Value);
            }
        }

        private void paramValue_GotFocus(object sender, RoutedEventArgs e)
        {
            m_IsTextBoxFocused = true;
        }

        /// <summary>
        /// Return commits the typed text without leaving the box; other keys and unchanged text are
        /// ignored.
        /// </summary>
        private void paramValue_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Return)
                return;
            if (!m_ParamValueTextChanged)
                return;

            var tbox = (TextBox)sender;
            m_ParamValueTextChanged = false;
            XmlAttribute xmlAtt = tbox.Tag as XmlAttribute;
            UpdateNodesValue(tbox.Text, xmlAtt.Value);
            OnParameterValueChanged(xmlAtt.Value);
        }

        void OnParameterValueChanged(string changedParamId)
        {
            if (ParameterValueChanged != null)
            {
                ParameterValueChanged(this, new ParameterChangedEventArgs(changedParamId));
            }
        }

        /// <summary>
        /// Applies a user's combo choice to the XML and notifies listeners.
        /// </summary>
        private void combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cmb = (ComboBox)sender;
            // Changes made by binding refreshes happen without keyboard focus and are ignored, so
            // only user selections start the XML updates.
            if (!cmb.IsKeyboardFocusWithin)
                return;
            if (inComboProccess)
                return;
            inComboProccess = true;
            int selectedIndex = cmb.SelectedIndex;
            XmlAttribute xmlAtt = cmb.Tag as XmlAttribute;
            UpdateSelectedIndexValue(selectedIndex, xmlAtt.Value);
            inComboProccess = false;
            // The combo's parent is taken to be a StackPanel; a TextBox as its second child
            // receives focus when the chosen value equals the literal tested below.
            var stackPanel = cmb.Parent as StackPanel;
            var tBox = stackPanel.Children[1] as TextBox;
            if (tBox != null)
            {
                if (cmb.SelectedValue != null && cmb.SelectedValue.ToString() == "משתמש")
                {
                    tBox.Focus();
                }
            }


            // The event is raised outside the guarded region, after the XML has already been
            // updated.
            OnParameterValueChanged(xmlAtt.Value);
        }
        #endregion Editor Events

        #region Properties
        /// <summary>
        /// The color properties below are write-only. Each converts a System.Drawing.Color into a
        /// WPF SolidColorBrush with the same alpha, red, green and blue.
        /// </summary>
        public System.Drawing.Color ParamListBackColor
        {
            set
            {
                var backcolor = value;
                var brush = new System.Windows.Media.SolidColorBrush();
                brush.Color = System.Windows.Media.Color.FromArgb(backcolor.A, backcolor.R, backcolor.G, backcolor.B);
                ParamList.Background = brush;
            }
        }

        public System.Drawing.Color ParamTreeBackColor
        {
            set
            {
                var backcolor = value;
                var brush = new System.Windows.Media.SolidColorBrush();
                brush.Color = System.Windows.Media.Color.FromArgb(backcolor.A, backcolor.R, backcolor.G, backcolor.B);
                paramsTree.Background = brush;
            }
        }

        public System.Drawing.Color ParamListForeColor
        {
            set
            {
                var forecolor = value;
                var brush = new System.Windows.Media.SolidColorBrush();
                brush.Color = System.Windows.Media.Color.FromArgb(forecolor.A, forecolor.R, forecolor.G, forecolor.B);
                ParamList.Foreground = brush;
            }
        }

        public System.Drawing.Color ParamTreeForeColor
        {
            set
            {
                var forecolor = value;
                var brush = new System.Windows.Media.SolidColorBrush();
                brush.Color = System.Windows.Media.Color.FromArgb(forecolor.A, forecolor.R, forecolor.G, forecolor.B);
                paramsTree.Foreground = brush;
            }
        }

        public System.Drawing.Color BackColor
        {
            set
            {
                var backcolor = value;
                var brush = new System.Windows.Media.SolidColorBrush();
                brush.Color = System.Windows.Media.Color.FromArgb(backcolor.A, backcolor.R, backcolor.G, backcolor.B);
                Background = brush;
            }
        }

        public System.Drawing.Color ForeColor
        {
            set
            {
                var forecolor = value;
                var brush = new System.Windows.Media.SolidColorBrush();
                brush.Color = System.Windows.Media.Color.FromArgb(forecolor.A, forecolor.R, forecolor.G, forecolor.B);
                Foreground = brush;
            }
        }

        /// <summary>
        /// The resource setters below change a named brush in the control's resources. A frozen
        /// brush cannot be modified, so it is cloned, recolored and put back under the same key; an
        /// unfrozen one is recolored in place.
        /// </summary>
        public System.Drawing.Color UserColor
        {
            set
            {
                var forecolor = value;
                var res = Resources ["UserBrush"] as SolidColorBrush;
                var brush = new SolidColorBrush();
                brush.Color = System.Windows.Media.Color.FromArgb(forecolor.A, forecolor.R, forecolor.G, forecolor.B);
                if (res.IsFrozen)
                {
                    SolidColorBrush clone = res.Clone();
                    clone.Color = brush.Color;
                    Resources ["UserBrush"] = clone;
                }
                else
                    res.Color = brush.Color;
            }
        }

        public System.Drawing.Color UserBrushBackground
        {
            set
            {
                var backcolor = value;
                var res = Resources ["UserBrushBackground"] as SolidColorBrush;
                var brush = new SolidColorBrush();
                brush.Color = System.Windows.Media.Color.FromArgb(
                    backcolor.A, backcolor.R,
                    backcolor.G, backcolor.B);
                if (res.IsFrozen)
                {
                    SolidColorBrush clone = res.Clone();
                    clone.Color = brush.Color;
                    Resources ["UserBrushBackground"] = clone;
                }
                else
                    res.Color = brush.Color;
            }
        }

        public System.Drawing.Color BursaColor
        {
            set
            {
                var forecolor = value;
                var res = Resources ["BursaBrush"] as SolidColorBrush;
                var brush = new SolidColorBrush();
                brush.Color = System.Windows.Media.Color.FromArgb(forecolor.A, forecolor.R, forecolor.G, forecolor.B);
                if (res.IsFrozen)
                {
                    SolidColorBrush clone = res.Clone();
                    clone.Color = brush.Color;
                    Resources ["BursaBrush"] = clone;
                }
                else
                    res.Color = brush.Color;
            }
        }

        public System.Drawing.Color BursaBackgroundColor
        {
            set
            {
                var backcolor = value;
                var res = Resources ["BursaBrushBackground"] as SolidColorBrush;
                var brush = new SolidColorBrush();
                brush.Color = System.Windows.Media.Color.FromArgb(
                    backcolor.A, backcolor.R,
                    backcolor.G, backcolor.B);
                if (res.IsFrozen)
                {
                    SolidColorBrush clone = res.Clone();
                    clone.Color = brush.Color;
                    Resources ["BursaBrushBackground"] = clone;
                }
                else
                    res.Color = brush.Color;
            }
        }

        public System.Drawing.Color BrokerColor
        {
            set
            {
                var forecolor = value;
                var res = Resources ["BrokerBrush"] as SolidColorBrush;
                var brush = new SolidColorBrush();
                brush.Color = System.Windows.Media.Color.FromArgb(
                    forecolor.A, forecolor.R,
                    forecolor.G, forecolor.B);
                if (res.IsFrozen)
                {
                    SolidColorBrush clone = res.Clone();
                    clone.Color = brush.Color;
                    Resources ["BrokerBrush"] = clone;
                }
                else
                    res.Color = brush.Color;
            }
        }

        public System.Drawing.Color DownColor
        {
            set
            {
                var forecolor = value;
                var res = Resources ["DownBrush"] as SolidColorBrush;
                var brush = new SolidColorBrush();
                brush.Color = System.Windows.Media.Color.FromArgb(
                    forecolor.A, forecolor.R,
                    forecolor.G, forecolor.B);
                if (res.IsFrozen)
                {
                    SolidColorBrush clone = res.Clone();
                    clone.Color = brush.Color;
                    Resources ["DownBrush"] = clone;
                }
                else
                    res.Color = brush.Color;
            }
        }

        public System.Drawing.Color DefaultColor
        {
            set
            {
                var forecolor = value;
                var res = Resources ["DefaultBrush"] as SolidColorBrush;
                var brush = new SolidColorBrush();
                brush.Color = System.Windows.Media.Color.FromArgb(
                    forecolor.A, forecolor.R,
                    forecolor.G, forecolor.B);
                if (res.IsFrozen)
                {
                    SolidColorBrush clone = res.Clone();
                    clone.Color = brush.Color;
                    Resources ["DefaultBrush"] = clone;
                }
                else
                    res.Color = brush.Color;
            }
        }

        /// <summary>
        /// Only the family name of the System.Drawing font is used; its size and style are ignored.
        /// The family is stored as the "fontFamily" resource.
        /// </summary>
        public System.Drawing.Font ParamFont
        {
            set
            {
                var fontFamily = new FontFamily(value.FontFamily.Name);
                Resources ["fontFamily"] = fontFamily;
            }
        }

        #endregion

        private void combo_DropDownOpened(object sender, EventArgs e)
        {
            m_IsComboOpen = true;
        }

        private void combo_DropDownClosed(object sender, EventArgs e)
        {
            m_IsComboOpen = false;
        }

        /// <summary>
        /// Lets a host tell whether a combo drop-down is open.
        /// </summary>
        public bool IsComboOpen {
            get {
                return m_IsComboOpen;
            }
        }

        public bool IsTextBoxFocused {
            get {
                return m_IsTextBoxFocused;
            }
        }

        private void paramsTree_Expanded(object sender, RoutedEventArgs e)
        {
            HandleTreeViewCollapsedExpanded(e);
        }

        private void paramsTree_Collapsed(object sender, RoutedEventArgs e)
        {
            HandleTreeViewCollapsedExpanded(e);
        }

        /// <summary>
        /// Expanded and Collapsed bubble up from nested items, so OriginalSource is used to find
        /// the item actually toggled. Selecting it rebinds the list to that item's params.
        /// </summary>
        private static void HandleTreeViewCollapsedExpanded(RoutedEventArgs e)
        {
            TreeViewItem item = e.OriginalSource as TreeViewItem;
            if (item == null)
            {
                return;
            }
            item.IsSelected = true;
        }

        private void DockPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (paramsTree == null)
                return;
            // The tree's height is capped at 200 less than the control's height, but never below
            // 400. For example, a height of 900 gives 700, and 500 gives 400.
            paramsTree.MaxHeight = Math.Max(400, ActualHeight - 200);
        }

        /// <summary>
        /// Signature of ParameterValueChanged; the arguments carry the id of the changed param.
        /// </summary>
        public delegate void ParameterChanged(object sender, ParameterChangedEventArgs e);
    }
    /// <summary>
    /// Maps a bound value to a tree icon image; it is meant for one-way binding.
    /// </summary>
    [ValueConversion(typeof(object), typeof(string))]
    public class IconConverter: IValueConverter {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // ToString is called on the value without a null check.
            var strValue = value.ToString();
            
            // Looks in the "ParamsTree" folder for "<trimmed value>.png" and falls back to
            // "none.png" there. It returns null when neither can be loaded.
            System.Drawing.Image image = ImageLoader.LoadOrNull(Path.Combine("ParamsTree", strValue.Trim() + ".png"), false);
            if (image == null)
                image = ImageLoader.Load(Path.Combine("ParamsTree", "none.png"));
            if (image == null)
                return null;
            // The System.Drawing image is re-encoded as PNG into memory and the stream is rewound.
            // This lets BitmapImage decode it from the start at EndInit.
            var s = new MemoryStream();
            image.Save(s, System.Drawing.Imaging.ImageFormat.Png);
            s.Seek(0, SeekOrigin.Begin);
            var img = new BitmapImage();
            img.BeginInit();
            img.StreamSource = s;
            img.EndInit();
            return img;
        }

        /// <summary>
        /// Converting back is not supported; it always returns null.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
