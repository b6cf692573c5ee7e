/*
 * Builds a dialog that edits an icon's parameter nodes in place: each AddItem call adds one grid
 * row, with a name label and an editor chosen by the node's type attribute. Each editor keeps the
 * XmlNode or XmlAttribute it edits in its Tag. The event handlers cast that Tag back and write the
 * new text straight into the XML. Text boxes commit only when Return is pressed, while sliders and
 * radio buttons write on each change. Animation rows also pass their edits to the icon's IconCtrl.
 */
using System;
using System.Collections .Generic ;
using System.Globalization ;
using System.Linq ;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Xml;

namespace PfsCtrl
{
    /// <summary>
    /// IconParameterEditor.xaml の相互作用ロジック
    /// </summary>
    public partial class IconParameterEditor : Window 
    {
        XmlNode _context;
        Icon _icon;
        /// <summary>
        /// Collects one control per editable row: the TextBox for string and COLOR, the radio
        /// StackPanel for boolean and Visibility, and the Slider for double and int. Gradient and
        /// animation rows add nothing here.
        /// </summary>
        System.Collections.ArrayList _gadgets;

        public IconParameterEditor(XmlNode root, Icon icon)
        {
            this._icon = icon;
            _context = root;

            _gadgets = new System.Collections.ArrayList();
            InitializeComponent();
        }

        /// <summary>
        /// Places the label in column 0 and the editor panel in column 1 of grid row ith. The node
        /// must carry a type attribute: the indexer returns null otherwise, and reading Value
        /// throws. An unrecognised type still adds an empty panel, so the row shows only its name.
        /// </summary>
        public void AddItem(int ith, XmlNode node)
        {
            TextBlock tb = new TextBlock();
            tb.Text = node.Name;
            Grid.SetColumn(tb, 0);
            Grid.SetRow(tb, ith);
            this.Field.Children.Add(tb);

            StackPanel panel = new StackPanel();
            panel.Orientation = Orientation.Horizontal;
            Grid.SetColumn(panel, 1);
            Grid.SetRow(panel, ith);
            string type = node.Attributes["type"].Value;
            // The raw InnerText is edited as free text and reaches the XML only through tb_KeyUp
            // on Return, so typing alone changes nothing.
            if (type == "string" || type == "COLOR")
            {
                TextBox tbx = new TextBox();
                tbx.Width = 150;
                tbx.Text = node.InnerText;
                tbx.Tag = node;
                tbx.KeyUp += tb_KeyUp;
                panel.Children.Add(tbx);
                _gadgets.Add(tbx);
            }
            else if (type == "boolean" || type == "Visibility")
            {
                string values;
                // Visibility has fixed choices. Boolean takes a comma list from the value
                // attribute, for example "True,False". Only the first two entries are used, and a
                // list with fewer than two entries throws at vals[1].
                if (type == "Visibility")
                {
                    values = "Visible,Hidden";
                }
                else
                {
                    values = node.Attributes["value"].Value;
                }
                string[] vals = values.Split(',');
                RadioButton rb0 = new RadioButton();
                // A group name unique to the row, for example "radio3" for ith 3, keeps each row's
                // pair exclusive without affecting the pairs in other rows.
                rb0.GroupName = "radio" + ith.ToString();
                rb0.Content = vals[0];
                rb0.Margin = new Thickness(5);
                // If InnerText matches neither choice, both buttons start unchecked. IsChecked is
                // set before the Checked handler is attached, so the initial state is not written
                // back.
                if (vals[0] == node.InnerText)
                {
                    rb0.IsChecked = true;
                }
                rb0.Tag = node;
                rb0.Checked += rb_Checked;
                panel.Children.Add(rb0);
                RadioButton rb1 = new RadioButton();
                rb1.GroupName = "radio" + ith.ToString();
                rb1.Content = vals[1];
                rb1.Margin = new Thickness(5);
                if (vals[1] == node.InnerText)
                {
                    rb1.IsChecked = true;
                }
                rb1.Tag = node;
                rb1.Checked += rb_Checked;
                panel.Children.Add(rb1);

                _gadgets.Add(panel);
            }
            else if (type == "double" || type == "int")
            {
                // Min and max are parsed with invariant culture, so "0.5" reads the same under any
                // UI culture. A missing min or max attribute throws.
                double minValue = double.Parse(node.Attributes["min"].Value, CultureInfo.InvariantCulture.NumberFormat);
                double maxValue = double.Parse(node.Attributes["max"].Value, CultureInfo.InvariantCulture.NumberFormat);
                TextBlock minLabel = new TextBlock();
                minLabel.Width = 30;
                minLabel.TextAlignment = TextAlignment.Center;
                minLabel.Text = minValue.ToString(CultureInfo.InvariantCulture.NumberFormat);
                panel.Children.Add(minLabel);

                Slider slider = new Slider();
                slider.Width = 200;
                slider.Minimum = minValue;
                slider.Maximum = maxValue;
                // The value is assigned before ValueChanged is subscribed, so loading the row does
                // not rewrite InnerText. The Slider limits the value to the range Minimum to
                // Maximum.
                slider.Value = double.Parse(node.InnerText, CultureInfo.InvariantCulture.NumberFormat);
                slider.AutoToolTipPlacement = System.Windows.Controls.Primitives.AutoToolTipPlacement.TopLeft;
                Grid.SetColumn(slider, 1);
                Grid.SetRow(slider, ith);
                slider.Tag = node;
                slider.ValueChanged += slider_ValueChanged;
                panel.Children.Add(slider);

                TextBlock maxLabel = new TextBlock();
                maxLabel.Width = 30;
                maxLabel.TextAlignment = TextAlignment.Center;
                maxLabel.Text = maxValue.ToString(CultureInfo.InvariantCulture.NumberFormat);
                panel.Children.Add(maxLabel);

                _gadgets.Add(slider);
            }
            else if (type == "Gradient")
            {
                // Gradient rows edit the color1 and color2 attributes rather than the node's text.
                // Each TextBox's Tag is the XmlAttribute, which tb_KeyUp handles because
                // XmlAttribute derives from XmlNode.
                TextBlock baseLabel = new TextBlock();
                baseLabel.FontWeight = FontWeights.Bold;
                baseLabel.Width = 50;
                baseLabel.Text = node.Attributes["base"].Value;
                panel.Children.Add(baseLabel);

                TextBlock text1 = new TextBlock();
                text1.Text = "Color1";
                panel.Children.Add(text1);
                XmlAttribute c1 = node.Attributes["color1"];
                TextBox tbx = new TextBox();
                tbx.Width = 100;
                tbx.Text = c1.InnerText;
                tbx.Tag = c1;
                tbx.KeyUp += tb_KeyUp;
                panel.Children.Add(tbx);

                TextBlock text2 = new TextBlock();
                text2.Text = "Color2";
                panel.Children.Add(text2);
                XmlAttribute c2 = node.Attributes["color2"];
                TextBox tbx2 = new TextBox();
                tbx2.Width = 100;
                tbx2.Text = c2.InnerText;
                tbx2.Tag = c2;
                tbx2.KeyUp += tb_KeyUp;
                panel.Children.Add(tbx2);
            }
            else if (type == "ColorAnimation" || type == "DoubleAnimation")
            {
                // The two labels are created empty and named below according to the animation
                // type. The from, to and duration attributes each get a TextBox tagged with the
                // attribute itself.
                TextBlock text1 = new TextBlock();
                panel.Children.Add(text1);
                XmlAttribute a1 = node.Attributes["from"];
                TextBox tbx = new TextBox();
                tbx.Width = 60;
                tbx.Text = a1.InnerText;
                tbx.Tag = a1;
                panel.Children.Add(tbx);

                TextBlock text2 = new TextBlock();
                panel.Children.Add(text2);
                XmlAttribute a2 = node.Attributes["to"];
                TextBox tbx2 = new TextBox();
                tbx2.Width = 60;
                tbx2.Text = a2.InnerText;
                tbx2.Tag = a2;
                panel.Children.Add(tbx2);

                TextBlock text3 = new TextBlock();
                text3.Text = "Duration\n(msec)";
                panel.Children.Add(text3);
                XmlAttribute a3 = node.Attributes["duration"];
                TextBox tbx3 = new TextBox();
                tbx3.Width = 40;
                tbx3.Text = a3.InnerText;
                tbx3.Tag = a3;
                panel.Children.Add(tbx3);

                XmlAttribute ar = node.Attributes["autoreverse"];
                CheckBox chkar = new CheckBox();
                chkar.Content = "Auto\nReverse";
                // bool.Parse accepts only "True" or "False" in any letter case, so any other
                // autoreverse text throws FormatException.
                chkar.IsChecked = bool.Parse(ar.Value);
                chkar.Tag = ar;
                panel.Children.Add(chkar);

                // The Run box is tagged with the element node, not an attribute, because its
                // handlers look up the brush or animation by the element's name. It always starts
                // unchecked.
                CheckBox chkrun = new CheckBox();
                chkrun.Content = "Run";
                chkrun.Tag = node;
                panel.Children.Add(chkrun);

                // The same controls are wired to the color or the double handler set, so the type
                // decides which IconCtrl call receives each edit.
                if (type == "ColorAnimation")
                {
                    text1.Text = "Color1";
                    text2.Text = "Color2";
                    tbx.KeyUp += this.ColorAnim_KeyUp;
                    tbx2.KeyUp += this.ColorAnim_KeyUp;
                    tbx3.KeyUp += this.ColorAnim_KeyUp;
                    chkrun.Click += ColorAnim_Click;
                    chkar.Click += ColorAnim_AutoReverseClick;
                }
                else
                {
                    text1.Text = "From";
                    text2.Text = "To";
                    tbx.KeyUp += this.DoubleAnim_KeyUp;
                    tbx2.KeyUp += this.DoubleAnim_KeyUp;
                    tbx3.KeyUp += this.DoubleAnim_KeyUp;
                    chkrun.Click += DoubleAnim_Click;
                    chkar.Click += DoubleAnim_AutoReverseClick;
                }
            }
            this.Field.Children.Add(panel);
        }

        /// <summary>
        /// Fetches the brush registered under the element's name and starts or stops it to match
        /// the box. It then refreshes the gradient with true, where the other color handlers pass
        /// false.
        /// </summary>
        private void ColorAnim_Click(object sender, RoutedEventArgs e)
        {
            CheckBox chkrun = (CheckBox)sender;
            XmlNode node = (XmlNode)chkrun.Tag;
            IconCtrl.AnimatedBrush brush = _icon.IconCtrl.AnimatedBrush(node.Name);
            brush.Run(chkrun.IsChecked.Value);
            this._icon.IconCtrl.UpdateAnimatedGradient(brush, true);
        }

        private void ColorAnim_AutoReverseClick(object sender, RoutedEventArgs e)
        {
            CheckBox chkar = (CheckBox)sender;
            XmlAttribute attr = (XmlAttribute)chkar.Tag;
            // IsChecked.ToString() yields "True" or "False", the same form bool.Parse reads back
            // in AddItem. Update receives the owner element so the brush rereads all of its
            // attributes.
            attr.InnerText = chkar.IsChecked.ToString();
            IconCtrl.AnimatedBrush brush = this._icon.IconCtrl.AnimatedBrush(attr.OwnerElement.Name);
            brush.Update(attr.OwnerElement);
            this._icon.IconCtrl.UpdateAnimatedGradient(brush, false);
        }

        private void ColorAnim_KeyUp(object sender, KeyEventArgs e)
        {
            // Only Return commits, so a half-typed value never reaches the brush. The attribute is
            // written first because Update reads from the element.
            if (e.Key == Key.Return)
            {
                TextBox tbx = (TextBox)sender;
                XmlAttribute attr = (XmlAttribute)tbx.Tag;
                attr.InnerText = tbx.Text;
                IconCtrl.AnimatedBrush brush = this._icon.IconCtrl.AnimatedBrush(attr.OwnerElement.Name);
                brush.Update(attr.OwnerElement);
                this._icon.IconCtrl.UpdateAnimatedGradient(brush, false);
            }
        }

        private void DoubleAnim_Click(object sender, RoutedEventArgs e)
        {
            CheckBox chkrun = (CheckBox)sender;
            XmlNode node = (XmlNode)chkrun.Tag;
            // The checkbox state and the element name are passed straight to ToggleAnimation.
            this._icon.IconCtrl.ToggleAnimation(chkrun.IsChecked.Value, node.Name);
        }

        private void DoubleAnim_AutoReverseClick(object sender, RoutedEventArgs e)
        {
            CheckBox chkar = (CheckBox)sender;
            XmlAttribute attr = (XmlAttribute)chkar.Tag;
            attr.InnerText = chkar.IsChecked.ToString();
            // The attribute is written before UpdateAnimation so that the call sees the new
            // autoreverse value on the owner element.
            this._icon.IconCtrl.UpdateAnimation(attr.OwnerElement);
        }

        private void DoubleAnim_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                TextBox tbx = (TextBox)sender;
                XmlAttribute attr = (XmlAttribute)tbx.Tag;
                attr.InnerText = tbx.Text;
                this._icon.IconCtrl.UpdateAnimation(attr.OwnerElement);
            }
        }

        /// <summary>
        /// Serves both string and COLOR nodes and gradient color attributes, since setting
        /// InnerText works on either kind of XmlNode. Keys other than Return are ignored.
        /// </summary>
        private void tb_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                TextBox tbx = (TextBox)sender;
                XmlNode node = (XmlNode)tbx.Tag;
                node.InnerText = tbx.Text;
            }
        }

        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Slider slider = (Slider)sender;
            XmlNode node = (XmlNode)slider.Tag;
            // For int, 0.4 is added before truncation. For example, 2.6 becomes 3.0 and then 3,
            // while 2.5 becomes 2.9 and then 2, so only fractions of 0.6 or more round up. Double
            // values are written with invariant culture, for example 0.25 as "0.25".
            if (node.Attributes["type"].Value == "int")
            {
                int value = (int)(slider.Value+0.4);
                node.InnerText = value.ToString();
            }
            else
            {
                node.InnerText = slider.Value.ToString(CultureInfo.InvariantCulture.NumberFormat);
            }
        }

        /// <summary>
        /// Writes the button's Content, which is the chosen entry of the value list. Only the newly
        /// checked button raises Checked, so each change writes once.
        /// </summary>
        private void rb_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton rbx = (RadioButton)sender;
            XmlNode node = (XmlNode)rbx.Tag;
            node.InnerText = (string)rbx.Content;
        }
    }
}
