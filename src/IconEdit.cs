/*
 * Hosts an icon editor panel for a block's icon, a library icon picked by name, or a new icon. One
 * Load overload must run before the window shows; it sets the XML node to edit, the icon library
 * and, when a model name is known, a Model whose ports are handed to the panel in ContentRendered.
 * Loaded creates the panel and sets its mode from the library's icon type. A save for
 * KineticReaction libraries goes through an IconSaveOption dialog, and SaveContinue finishes it
 * from that dialog's choices; other types have the panel write straight into the node. SaveIcon
 * then updates the library icon, the library and the block, and closing with unsaved changes runs
 * the same save and can be cancelled.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using pfslib;
using pfsicon;
using IconEditorPanel;

namespace PfsCtrl
{
    /// <summary>
    /// Interaction logic for IconEdit.xaml
    /// </summary>
    public partial class IconEdit : Window
    {
        private IconEditorPanel.IconEditorPanel _panel;
        private PfsCtrl _ctrl;
		private PfsIcon _iconlib;
        private pfsicon.Icon _icon;
		private Block _block;
        private XmlNode _node;
        private XmlNamespaceManager _nsmgr;
        private Model _model;
        private bool _headerinitialized = false;
        /// <summary>
        /// Set for an icon built from a passed node or from scratch; Closing then saves even when
        /// the panel reports no change.
        /// </summary>
        private bool _newiconmode = false;
        /// <summary>
        /// True only while SaveIcon calls Close, so Closing does not start a second save.
        /// </summary>
        private bool _closeinitiated = false;
		private bool _modellistkeydown = false;
        private string _modelname;
		/// <summary>
		/// Namespace bound to the prefix y for XPath queries and used for newly created Icon
		/// elements.
		/// </summary>
		private string defaultNS = "http://localhost/pfs";

        public IconEdit(PfsCtrl ctrl)
        {
            _ctrl = ctrl;

            InitializeComponent();

            this.Loaded += new RoutedEventHandler(IconEdit_Loaded);
            this.SizeChanged += new SizeChangedEventHandler(IconEdit_SizeChanged);
            this.ContentRendered += new EventHandler(IconEdit_ContentRendered);
            this.KeyUp += new KeyEventHandler(IconEdit_KeyUp);
            this.Closing += new System.ComponentModel.CancelEventHandler(IconEdit_Closing);
        }

        /// <summary>
        /// A false from Save, an indirect save whose option dialog was dismissed, keeps the window
        /// open.
        /// </summary>
        void IconEdit_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_closeinitiated)
            {
                if (_panel.Icon.IsChanged() || _newiconmode)
                {
                    if (!Save(true))
                    {
                        e.Cancel = true;
                    }
                }
            }
        }

        void IconEdit_KeyUp(object sender, KeyEventArgs e)
        {
            if (_panel != null)
            {
                _panel.Icon.KeyEvent(e);
            }
        }

        /// <summary>
        /// Needs the panel that Loaded creates; with no node loaded, the whole setup is skipped.
        /// </summary>
        void IconEdit_ContentRendered(object sender, EventArgs e)
        {
			if (_node != null)
            {
				_panel.IconDoc = _iconlib.IconDoc;
                _panel.Icon.KBase = _iconlib.IconType == (int)Block.IconTypeEnum.KineticReaction;
                _panel.Icon.ABE = _iconlib.IconType == (int)Block.IconTypeEnum.ABEProcess || _iconlib.IconType == (int)Block.IconTypeEnum.ABEPID;
                _panel.Icon.GradientsNode = _iconlib.GradientsNode;
				_panel.LoadGradientBase(_iconlib.GradientsNode);
                // Built once from the edited node's name table and reused by the save path.
                if (_nsmgr == null)
                {
                    _nsmgr = new XmlNamespaceManager(_node.OwnerDocument.NameTable);
                    _nsmgr.AddNamespace("y", defaultNS);
                }
				if (_iconlib.IconType == (int)Block.IconTypeEnum.KineticReaction)
                {
                    Title = "PID Icon Editor";
                    // KineticReaction icons also get port types from the library's "Line Types"
                    // category.
                    XmlNode prototype = _iconlib.IconDoc.SelectSingleNode("/y:IconLibrary/y:Category[@displayName='Line Types']", _nsmgr);
                    _panel.Icon.LoadPortTypes(prototype, _nsmgr);
                }
                else
                {
                    Title = "Icon Editor";
                }
                if (_model == null)
                {
                    _panel.LoadIcon(_node, _nsmgr);
                }
                else
                {
					XmlNode modelnode;
					// Ports come from the edited node itself for ABEProcess icons or a parentless
					// node, otherwise from the first child of its parent.
					if (_iconlib.IconType == (int)Block.IconTypeEnum.ABEProcess || _node.ParentNode == null)
						modelnode = _node;
					else
						modelnode = _node.ParentNode.FirstChild;
					_model.ExtractPorts(modelnode, _nsmgr);
					_panel.LoadIcon(_node, _nsmgr, _model.InPorts, _model.OutPorts, _model.BiPorts, _model.PortTypes);
				}
			}
        }

        void IconEdit_Loaded(object sender, RoutedEventArgs e)
        {
            _panel = new IconEditorPanel.IconEditorPanel();
            _panel.OwnerWindow = this;
			_panel.Width = Container.ActualWidth;
			_panel.Height = Container.ActualHeight;
			Container.Children.Add(_panel);
            _panel.SaveIcon += new EventHandler(_panel_SaveIcon);
            // Panel mode by library type: KineticReaction gives (true, true, false), the two ABE
            // types give (false, false, true), and any other type gives all false.
            if (_iconlib.IconType == (int)Block.IconTypeEnum.KineticReaction)
                _panel.SetKBase(true, true, false);
            else if (_iconlib.IconType == (int)Block.IconTypeEnum.ABEProcess || _iconlib.IconType == (int)Block.IconTypeEnum.ABEPID)
			    _panel.SetKBase(false, false, true);
            else
            _panel.SetKBase(false, false, false);
            _panel.EnableSave(true);
        }

        void _panel_SaveIcon(object sender, EventArgs e)
        {
            Save(false);
        }

        /// <summary>
        /// indirect is true when called from Closing: SaveIcon then does not close the window, and
        /// a dismissed option dialog returns false to cancel the close. For types other than
        /// KineticReaction, a history entry is added only when a library icon is being edited.
        /// </summary>
        private bool Save(bool indirect)
        {
			bool nocancel = true;
			if (_iconlib.IconType == (int)Block.IconTypeEnum.KineticReaction)
			{
				IconSaveOption option = new IconSaveOption(_panel.Icon, this);
				option.Owner = this;
				option.Setup(_iconlib, _node, _icon, _block, indirect);
                if (_modelname != null)
                {
                    option.ModelList.Text = _modelname;
                }
                if (!(bool)option.ShowDialog())
                {
                    if (indirect)
                    {
                        nocancel = false;
                    }
                }
			}
			else
			{
                if (_icon != null)
                {
                    _ctrl.CurrentFlowsheet.AddToHistory(HistoryCode.forth, HistorySubcode.node, new ForeignObj(_node));
                }
                // A block's icon is written into a copy, not into the library's node it may share.
                if (_block != null)
                {
                    _node = _node.CloneNode(true);
                }
                _panel.Icon.SaveIcon(_node, _nsmgr);
				SaveIcon(false, false, indirect);
			}
            return nocancel;
        }

		/// <summary>
		/// Reads the save-as and save-to-library choices, takes the node the dialog's Save returns
		/// as the node to store, then runs the shared SaveIcon steps.
		/// </summary>
		public void SaveContinue(IconSaveOption option, bool indirect)
		{
			bool saveas = false;
			bool savetolib = false;
			option.SaveOptions(ref saveas, ref savetolib);
			_node = option.Save(savetolib);
			SaveIcon(saveas, savetolib, indirect);
		}

        /// <summary>
        /// With savetolib and a block, the library icon matching the block's icon node is looked up
        /// first. Without saveas, that library icon reloads from the node, so a save-as leaves the
        /// existing icon unchanged.
        /// </summary>
        private void SaveIcon(bool saveas, bool savetolib, bool indirect)
        {
			if (savetolib && _block != null)
			{
				_icon = _iconlib.SearchIcon(_block.PfsBlock.Icon.XmlNode);
			}
            if (!saveas && _icon != null)
            {
                _icon.LoadXml(_node);
            }
			if (savetolib)
			{
				_iconlib.UpdateLibrary(_node);
				_iconlib.ReloadUserLibrary();
			}
			_ctrl.ReloadCursor();
            if (_block != null)
            {
				// The block receives a deep copy imported into the same document, not the edited
				// node itself.
				XmlNode iconclone = _node.OwnerDocument.ImportNode(_node, true);
				_block.PfsBlock.CloneIcon(iconclone);
                _block.IconUpdated();
                _block.UpdateAll(null);
            }
            // Raised only around Close so that Closing skips its save; it is cleared right after.
            _closeinitiated = true;
            if (!indirect)
            {
                Close();
            }
            _closeinitiated = false;
        }

        /// <summary>
        /// Keeps the panel 20 wide and 50 high smaller than the window, e.g. an 800x600 window
        /// gives a 780x550 panel.
        /// </summary>
        void IconEdit_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Size newsize = e.NewSize;
			if (_panel != null)
			{
				_panel.Width = newsize.Width - 20;
				_panel.Height = newsize.Height - 50;
			}
        }

        /// <summary>
        /// Edits the block's own icon node with a Model from the block's model name; _icon stays
        /// unset, so no library icon is reloaded unless a save to the library finds one.
        /// </summary>
        public void Load(Block block, PfsIcon iconlib)
        {
			_block = block;
            _node = block.PfsBlock.Icon.XmlNode;
			_iconlib = iconlib;
            string modelname = block.PfsBlock.m_ModelName;
            _model = new Model(modelname, _iconlib.IconType);
        }

		/// <summary>
		/// A passed node is imported into the library document as a new icon for model. A name that
		/// is empty or has no dot starts a fresh Icon element named BLOCK. A dotted name picks a
		/// library icon by its first two parts, e.g. "Cat.Item" selects category "Cat", icon
		/// "Item".
		/// </summary>
		public void Load(string iconname, PfsIcon iconlib, XmlNode node = null, string model = null)
		{
            if (node != null)
            {
                _icon = new pfsicon.Icon(iconlib.IconType);
                _node = iconlib.IconDoc.ImportNode(node, true);
                _newiconmode = true;
                _modelname = model;
            }
            else if (String.IsNullOrEmpty(iconname) || !iconname.Contains('.'))
            {
                _icon = new pfsicon.Icon(iconlib.IconType);
                _node = iconlib.IconDoc.CreateElement("Icon", defaultNS);
                AddAttribute(_node, "displayName", "BLOCK");
                AddAttribute(_node, "name", "BLOCK");
                _newiconmode = true;
            }
            else
            {
                string[] names = iconname.Split('.');
                _icon = iconlib.SelectIcon(names[0], names[1]);
                _node = _icon.XmlNode;
                string modelname;
                // ABE libraries use the full dotted name as the model name; the others use the
                // name attribute of the icon's parent category.
                if (iconlib.IconType == (int)Block.IconTypeEnum.ABEProcess || iconlib.IconType == (int)Block.IconTypeEnum.ABEPID)
                {
                    modelname = iconname;
                }
                else
                {
                    XmlNode cat = _node.ParentNode;
                    modelname = cat.Attributes["name"].Value;
                }
                _model = new Model(modelname, iconlib.IconType);
            }
			// Assigned last, which is why the branches above use the iconlib parameter.
			_iconlib = iconlib;
		}

        /// <summary>
        /// Builds the Model from the node's name attribute and reads ports from its first child
        /// when there is one; _nsmgr must already exist.
        /// </summary>
        private void SetupModel(XmlNode node)
        {
            string modelname = node.Attributes["name"].Value;
            _model = new Model(modelname, _iconlib.IconType);
            node = node.FirstChild;
            if (node != null)
            {
                _model.ExtractPorts(node, _nsmgr);
            }
        }

        /// <summary>
        /// Fits the panel to the container's full size, while the window handler subtracts margins
        /// from the window size.
        /// </summary>
        private void Container_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Size newsize = e.NewSize;
            if (_panel != null)
            {
                _panel.Width = newsize.Width;
                _panel.Height = newsize.Height;
            }
        }

        /// <summary>
        /// Creates an attribute with no namespace through the node's owner document and appends it
        /// to the node.
        /// </summary>
        private void AddAttribute(XmlNode node, string name, string value)
        {
            XmlAttribute att = node.OwnerDocument.CreateAttribute(name);
            att.Value = value;
            node.Attributes.Append(att);
        }
    } // end of class IconEdit
} // end of namespace
