/*
 * Runs the icon save dialog. Setup configures the buttons and fills three linked combo boxes (top
 * category, second category and model) from the library document. SaveOptions reports the user's
 * choices, and Save writes a copy of the icon into the library. Save deep-copies the stored node
 * into the library document, passes the copy to the control's SaveIcon, and then walks the copy's
 * ancestors through FindRoot, which reuses or creates Category and Model elements that match the
 * combo-box text. Setup must run before Save, because it creates the namespace manager and stores
 * the node and library.
 */
using pfsicon;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Xml;

namespace PfsCtrl
{
    /// <summary>
    /// IconSaveOption.xaml の相互作用ロジック
    /// </summary>
    public partial class IconSaveOption : Window
    {
        /// <summary>
        /// Maps the prefix y to defaultNS, so every XPath here and the combo-box bindings can
        /// address the library's namespaced elements.
        /// </summary>
        XmlNamespaceManager _nsmgr;
        string defaultNS = "http://localhost/pfs";
        IconEdit _editor;
        pfsicon.PfsIcon _iconlib;
        IconCtrl.IconCtrl _icon;
        /// <summary>
        /// True when the dialog is shown with Yes and No buttons. SaveClose passes it on to
        /// SaveContinue.
        /// </summary>
        bool _indirect;
        XmlNode _node;
        /// <summary>
        /// Set by FindRoot when a category level moves to another or a new category. It forces a
        /// new Model element even if the model name is unchanged.
        /// </summary>
        bool _changed;

        public IconSaveOption(IconCtrl.IconCtrl icon, IconEdit editor)
        {
            this._icon = icon;
            this._editor = editor;
            InitializeComponent();
        }

        public void Setup(pfsicon.PfsIcon iconlib, XmlNode node, pfsicon.Icon icon, Block block, bool indirect)
        {
            // The manager is built once from the first node's NameTable and reused on later Setup
            // calls.
            if (_nsmgr == null)
            {
                _nsmgr = new XmlNamespaceManager(node.OwnerDocument.NameTable);
                this._nsmgr.AddNamespace("y", defaultNS);
            }
            this._iconlib = iconlib;
            this._node = node;
            this._indirect = indirect;
            // The indirect layout swaps SaveButton and SaveCloseButton for YesButton and NoButton.
            // When a block is given, the window is made 30 units taller.
            if (indirect)
            {
                this.SaveOrNot.Visibility = Visibility.Visible;
                this.SaveCloseButton.Visibility = Visibility.Collapsed;
                this.YesButton.Visibility = Visibility.Visible;
                this.SaveButton.Visibility = Visibility.Collapsed;
                this.NoButton.Visibility = Visibility.Visible;
                if (block !=null){
                    this.Height += 30;
                }
            }

            // With no elements in the control, every save button is disabled. Save also returns
            // the stored node unchanged in that case.
            if (_icon.Elements.Count == 0)
            {
                this.ErrorMessage.Text = "No Elements in the Icon.  It cannot be saved.";
                this.ErrorMessage.Visibility = Visibility.Visible;
                this.ErrorMsg.Visibility = Visibility.Collapsed;
                this.SaveButton.IsEnabled = false;
                this.SaveCloseButton.IsEnabled = false;
                this.YesButton.IsEnabled = false;
            }

            if (block == null)
            {
                this.SaveToLibraryButton.Visibility = Visibility.Collapsed;
            }
            else if (block.PfsBlock.Cloned)
            {
                // _node was stored above, so replacing node here only changes where the combo
                // boxes start from: the library icon found by the block's model name and "BLOCK".
                node = _iconlib.SelectIcon(block.PfsBlock.m_ModelName, "BLOCK").XmlNode;
            }
            // The combo boxes are enabled only when no block is given, that is, in library mode.
            SetupCategory(node, block == null);
        }

        /// <summary>
        /// Save to library is read from the checkbox only while it is shown. When it is hidden (no
        /// block), it is forced to true. Save as is always reported as true.
        /// </summary>
        public void SaveOptions(ref bool saveas, ref bool savetolib)
        {
            if (this.SaveToLibraryButton.Visibility == Visibility.Visible)
            {
                savetolib = this.SaveToLibraryButton.IsChecked.Value;
            }
            else
            {
                savetolib = true;
            }
            saveas = true ;
        }

        public XmlNode Save(bool savetolib)
        {
            if (this._icon.Elements.Count == 0)
            {
                return _node;
            }

            // ImportNode makes an unparented deep copy owned by the library document. The stored
            // node itself is never modified.
            XmlNode icon = _iconlib.IconDoc.ImportNode(_node, true);
            this._icon.SaveIcon(icon, _nsmgr);

            // Without library placement, the detached copy is returned as it is, and FindRoot and
            // the combo boxes play no part.
            if (savetolib == false)
            {
                return icon;
            }

            // level counts category depth for FindRoot: 0 reads CategoryList and 1 reads
            // CategoryList2. _changed is reset because FindRoot only ever sets it.
            int level = 0;
            _changed = false;
            // A freshly imported copy has no parent. It is wrapped in a blank Model and Category
            // under "Custom Equipment" so FindRoot has a chain to walk, and the wrapper is removed
            // once the copy is placed. It throws if that category is absent.
            XmlNode cc = null;
            if (icon.ParentNode == null)
            {
                XmlNode m = icon.OwnerDocument.CreateElement("Model", defaultNS);
                XmlAttribute a = m.OwnerDocument.CreateAttribute("displayName");
                a.Value = "";
                m.Attributes.Append(a);
                a = m.OwnerDocument.CreateAttribute("name");
                a.Value = "";
                m.Attributes.Append(a);
                m.AppendChild(icon);
                cc = icon.OwnerDocument.CreateElement("Category", defaultNS);
                a = cc.OwnerDocument.CreateAttribute("displayName");
                a.Value = "";
                cc.Attributes.Append(a);
                cc.AppendChild(m);
               _iconlib.IconDoc.DocumentElement.SelectSingleNode("./y:Category[@displayName='Custom Equipment']", _nsmgr).AppendChild(cc);
            }

            XmlNode root = FindRoot(icon.ParentNode, ref level);
            // An empty resolved Model receives a second copy of the icon, which is what is
            // returned. If the Model already has children, nothing is inserted, and the returned
            // copy is the one that leaves with the wrapper below.
            if (root.FirstChild == null)
            {
                XmlNode newnode = icon.OwnerDocument.ImportNode(icon, true);
                root.AppendChild(newnode);
                icon = newnode;
                _iconlib.UpdateNode(newnode, _iconlib.IconType);
            }
            if (cc != null)
            {
                cc.ParentNode.RemoveChild(cc);
            }
            return icon;
        }

        /// <summary>
        /// Only the model and second-category texts are required here. An empty top-category text
        /// passes.
        /// </summary>
        private bool CheckSpecification()
        {
            if (string.IsNullOrEmpty(ModelList.Text))
            {
                this.ErrorMsg.Text = "Please specify Model name.";
                return false;
            }
            if (string.IsNullOrEmpty(CategoryList2.Text))
            {
                this.ErrorMsg.Text = "Please specify 2nd Category name.";
                return false;
            }
            this.ErrorMsg.Text = "";
            return true;
        }

        /// <summary>
        /// Builds an XPath string literal for any text. "abc" becomes 'abc' and it's becomes
        /// "it's". Text containing both quote kinds is split into concat pieces, for example a'b"c
        /// becomes concat('a',"'",'b"c').
        /// </summary>
        private static string XPathLiteral(string value)
        {
            if (value == null)
            {
                value = "";
            }
            if (!value.Contains("'"))
            {
                return "'" + value + "'";
            }
            if (!value.Contains("\""))
            {
                return "\"" + value + "\"";
            }
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        /// <summary>
        /// Recurses to the first ancestor that is neither Model nor Category and then resolves each
        /// level on the way back down. So for library &gt; Cat1 &gt; Cat2 &gt; Model, Cat1 sees
        /// level 0, Cat2 sees level 1, and Model is placed under whatever Cat2 resolved to. Each
        /// call returns the element that takes the place of its node.
        /// </summary>
        private XmlNode FindRoot(XmlNode node, ref int level)
        {
            if (node.Name != "Model" && node.Name != "Category")
            {
                return node;
            }

            string nodename = node.Attributes["displayName"].Value;
            XmlNode root = FindRoot(node.ParentNode, ref level);
            XmlNode newnode = null;
            if (node.Name == "Category")
            {
                string entry = "";
                // Categories deeper than level 1 keep entry empty, so they collapse into their
                // resolved parent.
                if (level == 0)
                {
                    entry = CategoryList.Text;
                }
                else if (level == 1)
                {
                    entry = CategoryList2.Text;
                }
                // A category is kept as it is only if its name matches the combo text and it still
                // sits under the resolved parent. Otherwise an existing sibling with that name is
                // reused, or a new Category is created and _changed is set.
                if (entry != nodename || node.ParentNode != root)
                {
                    if (entry == "")
                    {
                        node = root;
                    }
                    else
                    {
                        XmlNode existing = root.SelectSingleNode("y:Category[@displayName=" + XPathLiteral(entry) + "]", _nsmgr);
                        if (existing != null)
                        {
                            node = existing;
                            if (entry != nodename)
                            {
                                _changed = true;
                            }
                        }
                        else
                        {
                            newnode = node.OwnerDocument.CreateElement("Category", defaultNS);
                            XmlAttribute a = node.OwnerDocument.CreateAttribute("displayName");
                            a.Value = entry;
                            newnode.Attributes.Append(a);
                            // Extra attributes are added only when the new category sits directly
                            // under the element named IconLibrary, which is the top-category case.
                            if (root.Name == "IconLibrary")
                            {
                                a = node.OwnerDocument.CreateAttribute("customFolder");
                                a.Value = "True";
                                newnode.Attributes.Append(a);
                                a = node.OwnerDocument.CreateAttribute("editable");
                                a.Value = entry;
                                newnode.Attributes.Append(a);
                            }
                            _changed = true;
                        }
                    }
                }
                level++;
            }
            else if (node.Name == "Model")
            {
                string displayname = this.ModelList.Text;
                // A new Model is created when a category changed or the typed name differs from
                // the current one. The name gets the prefix "EQP_". If that name is taken, "x" is
                // appended until SearchModel finds none, for example EQP_Pump, then EQP_Pumpx,
                // then EQP_Pumpxx.
                if (_changed || displayname != nodename)
                {
                    newnode = node.OwnerDocument.CreateElement("Model", defaultNS);
                    XmlAttribute a = node.OwnerDocument.CreateAttribute("displayName");
                    a.Value = displayname;
                    newnode.Attributes.Append(a);
                    a = node.OwnerDocument.CreateAttribute("name");
                    if (!displayname.StartsWith("EQP_"))
                    {
                        displayname = "EQP_" + displayname;
                    }
                    string x = "x";
                    while (_iconlib.SearchModel(displayname) != null)
                    {
                        displayname += x;
                    }
                    a.Value = displayname;
                    newnode.Attributes.Append(a);
                    a = node.OwnerDocument.CreateAttribute("objectType");
                    a.Value = "Node";
                    newnode.Attributes.Append(a);
                }
            }
            // A new element is appended to the resolved parent and registered through UpdateNode
            // before it is returned, so the next level down attaches to it.
            if (newnode != null)
            {
                root.AppendChild(newnode);
                _iconlib.UpdateNode(newnode, _iconlib.IconType);
                return newnode;
            }
            else
            {
                return node;
            }
        }

        /// <summary>
        /// Walks up from the node's Model through its ancestor Categories to find the top category
        /// and the second-level one. For example, with a chain Cat1 &gt; Cat2 &gt; Model, the list
        /// ends up as [Cat2] and root is Cat1's name. "Equipment" is shown as "Custom Equipment",
        /// which is also the fallback when the node has no parent.
        /// </summary>
        private void SetupCategory(XmlNode basenode, bool librarymode)
        {
            string name = "displayName";
            List<XmlNode> parents = new List<XmlNode>();
            XmlNode parent = basenode.ParentNode;
            string root;
            if (parent != null && !(parent is XmlDocument))
            {
                while (parent.ParentNode != null && parent.ParentNode.Name == "Category")
                {
                    parent = parent.ParentNode;
                    parents.Add(parent);
                }
                // The topmost category is dropped from the list because it feeds CategoryList
                // separately, by name.
                parents.Remove(parent);
                root = parent.Attributes[name].Value;
                if (root == "Equipment")
                {
                    root = "Custom Equipment";
                }
            }
            else {
                root = "Custom Equipment";
            }
            // Finds the top category by name in the library document. It becomes CategoryList's
            // Tag, which List_SelectionChanged restores when a non-editable category is chosen.
            parent = this._iconlib.IconDoc.DocumentElement.SelectSingleNode("./y:Category[@displayName=" + XPathLiteral(root) + "]", _nsmgr);

            SetupComboBox(CategoryList, this._iconlib.IconDoc.DocumentElement, "./y:Category[@customFolder='True']/@" + name, root, librarymode);
            CategoryList.Tag = parent;
            // When there is a second level, its combo box is bound under the top category, and
            // parent moves down to it so that the model list is bound at that depth.
            if (parents.Count > 0)
            {
                XmlNode g = parents[parents.Count - 1];
                SetupComboBox(CategoryList2, parent, "./y:Category/@" + name, g.Attributes[name].Value, librarymode);
                parents.Remove(g);
                parent = g;
            }
            if (basenode.ParentNode != null && !(basenode.ParentNode is XmlDocument))
            {
                SetupComboBox(ModelList, parent, "./y:Model/@" + name, basenode.ParentNode.Attributes[name].Value, librarymode);
            }
            else
            {
                this.ModelList.IsEditable = true;
            }
        }

        /// <summary>
        /// Binds the ItemsSource to the attribute nodes that the XPath selects from root, with the
        /// namespace manager attached so that the y prefix resolves. An empty selected text keeps
        /// whatever text the box already had.
        /// </summary>
        private void SetupComboBox(ComboBox cbx, XmlNode root, string xpath, string selected, bool enabled=false )
        {
            string entry = cbx.Text;
            Binding.SetXmlNamespaceManager(cbx, _nsmgr);
            cbx.DataContext = root;
            Binding b = new Binding();
            b.XPath = xpath;
            cbx.SetBinding(ComboBox.ItemsSourceProperty, b);
            cbx.IsEnabled = enabled;
            cbx.IsEditable = true;
            if (string.IsNullOrEmpty(selected))
            {
                cbx.Text = entry;
            }
            else
            {
                cbx.Text = selected;
            }
        }

        /// <summary>
        /// Dropping the DataContext empties the bound item list, while the typed text is restored
        /// so the user's entry survives.
        /// </summary>
        private void ClearComboBox(ComboBox cbx)
        {
            string entry = cbx.Text;
            cbx.DataContext = null;
            cbx.Text = entry;
        }
        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cbx = (ComboBox)sender;
            string selected = (string)cbx.SelectedValue;
            if (selected == null)
            {
                return;
            }
            // Choosing a top category rebinds the second list beneath it and empties the model
            // list. Choosing a category marked nonEditable reverts the box to the category stored
            // in its Tag.
            if (cbx.Name == "CategoryList")
            {
                XmlNode root = this._iconlib.IconDoc.DocumentElement.SelectSingleNode("./y:Category[@displayName=" + XPathLiteral(selected) + "]", this._nsmgr);
                if (root != null )
                {
                    if (root.Attributes["nonEditable"] != null)
                    {
                        XmlNode parent = (XmlNode)CategoryList.Tag;
                        cbx.SelectedValue = parent.Attributes["displayName"].Value;
                        return;
                    }
                    SetupComboBox(CategoryList2, root, "./y:Category/@displayName", "", enabled: true);
                    CategoryList2.Tag = root;
                    ClearComboBox(ModelList);
                }
            }
            else if (cbx.Name == "CategoryList2")
            {
                if (CategoryList2.Tag != null )
                {
                    XmlNode parent = (XmlNode)CategoryList2.Tag;
                    parent = parent.SelectSingleNode("./y:Category[@displayName=" + XPathLiteral(selected) + "]", this._nsmgr);
                    if (parent != null )
                    {
                        // A category with no children gets both branches: the model list is
                        // cleared and then bound to it, which leaves it empty but enabled.
                        // Categories holding subcategories only clear it, and categories holding
                        // models only rebind it.
                        if (parent.FirstChild == null || parent.FirstChild.Name == "Category")
                        {
                            ClearComboBox(ModelList);
                        }
                        if (parent.FirstChild == null || parent.FirstChild.Name == "Model")
                        {
                            SetupComboBox(ModelList, parent, "./y:Model/@displayName", "", enabled: true);
                            ModelList.Tag = parent;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turning save to library on or off enables or disables all three location boxes together.
        /// </summary>
        private void SaveToLibraryButton_Checked(object sender, RoutedEventArgs e)
        {
            bool value = ((CheckBox)sender).IsChecked.Value;
            this.CategoryList.IsEnabled = value;
            this.CategoryList2.IsEnabled = value;
            this.ModelList.IsEnabled = value;
        }
        private void SaveAsButton_Checked(object sender, RoutedEventArgs e)
        {
            bool value = ((CheckBox)sender).IsChecked.Value;
            this.CategoryList.IsEnabled = value;
            this.CategoryList2.IsEnabled = value;
            this.ModelList.IsEnabled = value;
        }

        /// <summary>
        /// Here SaveContinue always gets true, while SaveClose passes _indirect. Both close the
        /// dialog only after CheckSpecification passes.
        /// </summary>
        private void Save(object sender, RoutedEventArgs e)
        {
            if (CheckSpecification())
            {
                this._editor.SaveContinue(this, true);
                this.DialogResult = true;
                this.Close();
            }
        }

        private void SaveClose(object sender, RoutedEventArgs e)
        {
            if (CheckSpecification())
            {
                this._editor.SaveContinue(this, this._indirect);
                this.DialogResult = true;
                this.Close();
            }
        }

        /// <summary>
        /// Closes with a true result without calling SaveContinue. Cancel differs only in returning
        /// false.
        /// </summary>
        private void Close(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
