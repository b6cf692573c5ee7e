/*
 * Edits the look of one drawing item in a window: a shape's stroke and fill, an arrow's line and
 * heads, or the font and colour of a text element or label. A caller passes the item to one of the
 * Load overloads, which copy its current values into the controls. Apply writes the controls back
 * to the item, adds history entries and drawing updates that depend on the item's kind, then
 * closes the window if it was opened modal. Colours come from a list filled on Loaded, and the
 * swatch button last clicked decides which swatch a picked colour goes to. The Loaded handler must
 * run before a colour is picked, since it fills the colour strings that picks are read from.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PfsCtrl
{
    public partial class DrawAttribSelector : Window
    {
        /// <summary>
        /// True from the Loaded handler until the Unloaded handler; callers read it through Opened.
        /// </summary>
        bool _open;
        /// <summary>
        /// When set, Apply ends by setting DialogResult and closing, and setting DialogResult only
        /// works for a window shown with ShowDialog.
        /// </summary>
        bool _modal;

        /// <summary>
        /// Colour strings in the same order as the ColorList items, since both come from one
        /// reflection over Colors, so a list index picks the matching string.
        /// </summary>
        List<string> _hexcolors;
        Drawing _drawing;
        /// <summary>
        /// The element being edited, or null; Apply and the colour routing test it before _label,
        /// so it wins when both are set.
        /// </summary>
        IconCtrl.Element _element;
        /// <summary>
        /// The label being edited; Apply uses it only when _element is null.
        /// </summary>
        Label _label;

        /// <summary>
        /// The swatch button last clicked, which ColorList_SelectionChanged uses to choose the
        /// swatch that a picked colour goes to.
        /// </summary>
        Button _colorbutton = null;

        public DrawAttribSelector(Drawing drawing, bool modal)
        {
            _modal = modal;
            InitializeComponent();
            _drawing = drawing;
            _hexcolors = new List<string>();
            // The colour and font lists are filled on Loaded, not here, so they are only ready
            // once the window is shown.
            Loaded += new RoutedEventHandler(DrawAttribSelector_Loaded);
            Unloaded += new RoutedEventHandler(DrawAttribSelector_Unloaded);
        }

        private void DrawAttribSelector_Unloaded(object sender, RoutedEventArgs e)
        {
            _open = false;
            // Only the element is dropped; _label keeps its value.
            _element = null;
        }

        private void DrawAttribSelector_Loaded(object sender, RoutedEventArgs e)
        {
            // Every public static property of Colors holds a Color, so the cast below holds for
            // each one read here.
            PropertyInfo[] props = typeof(System.Windows.Media.Colors).GetProperties();
            foreach (PropertyInfo pinfo in props)
            {
                System.Windows.Media.Color clr = (System.Windows.Media.Color)pinfo.GetValue(null, null);
                // Color.ToString gives the #AARRGGBB form that ColorFromString slices apart.
                _hexcolors.Add(clr.ToString());
            }
            // The list shows the PropertyInfo objects themselves, so its indices line up with
            // _hexcolors.
            ColorList.ItemsSource = props;

            ArrayList fonts = new ArrayList();
            foreach (System.Windows.Media.FontFamily font in System.Windows.Media.Fonts.SystemFontFamilies)
            {
                fonts.Add(font.Source);
            }
            // Sorted by family name for display; LoadText later selects by this same Source
            // string.
            fonts.Sort();
            foreach (string font in fonts)
            {
                FontFamily.Items.Add(font);
            }

            _open = true;
        }

        public bool Opened { get { return _open; } }

        public void Load(IconCtrl.Element element)
        {
            // Text elements are tested before the Shape check and go to the text panel.
            if (element is IconCtrl.Text)
            {
                _element = element;
                IconCtrl.Text textBox = (IconCtrl.Text)element;
                LoadText(textBox.TextBox);
            }
            else if (element == null || element.Shape == null)
            {
                // A null element or one with no shape leaves nothing to edit, and the panels keep
                // whatever they showed last.
                _element = null;
                ObjectType.Text = "";
            }
            else
            {
                _element = element;
                Text.Visibility = Visibility.Hidden;
                // Arrows get their own panel; ObjectType is not updated in this branch.
                if (element is IconCtrl.Arrow)
                {
                    Element.Visibility = Visibility.Hidden;
                    Arrow.Visibility = Visibility.Visible;
                    ArrowColor.Fill = element.Shape.Stroke;
                    ArrowLineThickness.Text = element.Shape.StrokeThickness.ToString(CultureInfo.InvariantCulture.NumberFormat);
                    ArrowLineDashArray.Text = String.Join(" ", element.Shape.StrokeDashArray.Select(d => d.ToString(CultureInfo.InvariantCulture.NumberFormat)));
                    // ArrowAttached is a bit set: bit value 1 marks a head at the start and 2 one
                    // at the end, so 3 means both.
                    ArrowAtStart.IsChecked = (element.ArrowAttached & 1) != 0;
                    if (ArrowAtStart.IsChecked.Value)
                    {
                        // ArrowSize returns the head size as a number string; sizes start at 1
                        // while list indices start at 0, so size 2 selects index 1.
                        int arrowIndex = Int32.Parse(element.ArrowSize(true));
                        ArrowSizeStart.SelectedIndex = arrowIndex - 1;
                    }
                    ArrowAtEnd.IsChecked = (element.ArrowAttached & 2) != 0;
                    if (ArrowAtEnd.IsChecked.Value)
                    {
                        int arrowIndex = Int32.Parse(element.ArrowSize(false));
                        ArrowSizeEnd.SelectedIndex = arrowIndex - 1;
                    }
                }
                else
                {
                    Element.Visibility = Visibility.Visible;
                    Arrow.Visibility = Visibility.Hidden;
                    ObjectType.Text = element.GetType().Name;
                    // The check boxes show whether a stroke or fill brush is set at all; a null
                    // brush leaves the colour swatch empty.
                    StrokeSelector.IsChecked = (element.Shape.Stroke != null);
                    Thickness.Text = element.Shape.StrokeThickness.ToString(CultureInfo.InvariantCulture.NumberFormat);
                    DashArray.Text = String.Join(" ", element.Shape.StrokeDashArray.Select(d => d.ToString(CultureInfo.InvariantCulture.NumberFormat)));
                    StrokeColor.Fill = element.Shape.Stroke;
                    // The sample line mirrors the shape's stroke, and Apply later copies from this
                    // sample rather than from the text boxes.
                    StrokeSample.Stroke = element.Shape.Stroke;
                    StrokeSample.StrokeThickness = element.Shape.StrokeThickness;
                    StrokeSample.StrokeDashArray = element.Shape.StrokeDashArray;
                    FillSelector.IsChecked = (element.Shape.Fill != null);
                    FillColor.Fill = element.Shape.Fill;
                }
            }
        }

        public void Load(Label label)
        {
            if (label == null)
            {
                _label = null;
                return;
            }
            // The earlier _element is kept, and Apply prefers the element, so the label is only
            // edited if no element is held.
            _label = label;
            TextBox textBox = _label.TextBox;
            LoadText(textBox);
        }

        private void LoadText(TextBox text)
        {
            Element.Visibility = Visibility.Hidden;
            Text.Visibility = Visibility.Visible;
            Arrow.Visibility = Visibility.Hidden;
            TextColor.Fill = text.Foreground;
            FontSize.Text = text.FontSize.ToString(CultureInfo.InvariantCulture.NumberFormat);
            // Selects by the family's Source string, matching the names put in the list on Loaded.
            FontFamily.SelectedValue = text.FontFamily.Source;
            // Any weight other than Normal counts as bold, so a SemiBold text loads ticked and
            // Apply then writes Bold; italic works the same way for Oblique.
            Bold.IsChecked = (text.FontWeight != FontWeights.Normal);
            Italic.IsChecked = (text.FontStyle != FontStyles.Normal);
            // Only the first decoration is checked, and the box is ticked just when it sits at the
            // Underline location.
            if (text.TextDecorations != null && text.TextDecorations.Count > 0 && text.TextDecorations[0].Location == TextDecorationLocation.Underline)
            {
                Underscore.IsChecked = true;
            }
            else
            {
                Underscore.IsChecked = false;
            }
        }

        /// <summary>
        /// Writes the controls back to the held item, choosing by kind: text element, arrow, other
        /// shape, then a label when no element is held. When neither is held nothing is written,
        /// yet a modal window still closes with a true result.
        /// </summary>
        private void Apply(object sender, RoutedEventArgs e)
        {
            if (_element != null)
            {
                if (_element is IconCtrl.Text)
                {
                    IconCtrl.Text textBox = (IconCtrl.Text)_element;
                    ApplyText(textBox.TextBox);
                }
                else if (_element is IconCtrl.Arrow)
                {
                    // Thickness and dash values are parsed with the invariant culture, as Load
                    // wrote them.
                    _element.Shape.StrokeThickness = Double.Parse(ArrowLineThickness.Text, CultureInfo.InvariantCulture.NumberFormat);
                    // Splitting on single spaces leaves empty entries for repeated spaces; these
                    // are skipped, so "4  2" gives the dash array 4, 2.
                    string[] darray = ArrowLineDashArray.Text.Split(' ');
                    DoubleCollection dcollect = new DoubleCollection();
                    foreach (string val in darray)
                    {
                        if (!String.IsNullOrEmpty(val))
                        {
                            dcollect.Add(Double.Parse(val, CultureInfo.InvariantCulture.NumberFormat));
                        }
                    }
                    _element.Shape.StrokeDashArray = dcollect;
                    _element.Shape.Stroke = ArrowColor.Fill;
                    _element.ExtractProperty();
                    IconCtrl.Arrow arrow = (IconCtrl.Arrow)_element;

                    // Heads are added or removed only when a check box differs from the current
                    // bit, so an unchanged box makes no AddArrow call.
                    if (ArrowAtStart.IsChecked.Value && (arrow.ArrowAttached & 1) == 0)
                    {
                        arrow.AddArrow("ArrowAtStart", true);
                    }
                    else if (!ArrowAtStart.IsChecked.Value && (arrow.ArrowAttached & 1) != 0)
                    {
                        arrow.AddArrow("ArrowAtStart", false);
                    }
                    if (ArrowAtEnd.IsChecked.Value && (arrow.ArrowAttached & 2) == 0)
                    {
                        arrow.AddArrow("ArrowAtEnd", true);
                    }
                    else if (!ArrowAtEnd.IsChecked.Value && (arrow.ArrowAttached & 2) != 0)
                    {
                        arrow.AddArrow("ArrowAtEnd", false);
                    }
                    if (ArrowAtStart.IsChecked.Value)
                    {
                        // A list with no selection has SelectedIndex -1, which becomes 0 here and
                        // is raised to size 1.
                        int index = ArrowSizeStart.SelectedIndex + 1;
                        if (index == 0)
                        {
                            index = 1;
                        }
                        // Every ticked head is set up again with the current colour and size,
                        // whether or not it was just added.
                        arrow.SetupArrow(true, ArrowColor.Fill, index.ToString());
                    }
                    if (ArrowAtEnd.IsChecked.Value)
                    {
                        int index = ArrowSizeEnd.SelectedIndex + 1;
                        if (index == 0)
                        {
                            index = 1;
                        }
                        arrow.SetupArrow(false, ArrowColor.Fill, index.ToString());
                    }
                    _drawing.Flowsheet.AddToHistory(pfslib.HistoryCode.UI, pfslib.HistorySubcode.UI_DrawChange,
                        _drawing.ElementsMap[_element], "Arrow Attrib Change", false);
                    _drawing.Update(_element);
                }
                else
                {
                    if (StrokeSelector.IsChecked.Value)
                    {
                        // With stroke on, the shape takes the sample line's values, which the
                        // colour list and TB_KeyUp keep current; with it off only the stroke brush
                        // is cleared, and thickness and dashes stay as they were.
                        _element.Shape.Stroke = StrokeSample.Stroke;
                        _element.Shape.StrokeThickness = StrokeSample.StrokeThickness;
                        _element.Shape.StrokeDashArray = StrokeSample.StrokeDashArray;
                    }
                    else
                    {
                        _element.Shape.Stroke = null;
                    }
                    if (FillSelector.IsChecked.Value)
                    {
                        _element.Shape.Fill = FillColor.Fill;
                    }
                    else
                    {
                        _element.Shape.Fill = null;
                    }
                    _element.ExtractProperty();
                    string objName = _element.GetType().Name;
                    // A Path shape is named Arc in the history text; other kinds use their type
                    // name.
                    if (objName == "Path") objName = "Arc";
                    _drawing.Flowsheet.AddToHistory(pfslib.HistoryCode.UI, pfslib.HistorySubcode.UI_DrawChange,
                        _drawing.ElementsMap[_element], objName + " Attrib Change", false);
                    _drawing.Update(_element);
                }
            }
            else if (_label != null)
            {
                TextBox textBox = _label.TextBox;
                ApplyText(textBox);
            }
            // Reached from every branch, including when nothing was held.
            if (_modal)
            {
                DialogResult = true;
                this.Close();
            }
        }

        /// <summary>
        /// Writes colour, weight, style, underline, size and family to the text box, then pushes
        /// them to the model through the label's PfsText when there is one, else through the
        /// element's cloud text, and keeps the size handler attached.
        /// </summary>
        private void ApplyText(TextBox textbox)
        {
            textbox.Foreground = TextColor.Fill;
            // Unticked boxes write Normal back, so a weight or style other than Bold or Italic is
            // replaced either way.
            textbox.FontWeight = Bold.IsChecked.Value ? FontWeights.Bold : FontWeights.Normal;
            textbox.FontStyle = Italic.IsChecked.Value ? FontStyles.Italic : FontStyles.Normal;
            textbox.TextDecorations = Underscore.IsChecked.Value ? TextDecorations.Underline : null;
            // FontSize is parsed with the invariant culture, as LoadText wrote it, so empty or
            // non-numeric text throws here.
            textbox.FontSize = Double.Parse(FontSize.Text, CultureInfo.InvariantCulture.NumberFormat);
            string name = (string)FontFamily.SelectedValue;
            // The family is replaced only when the name changed, so an unchanged choice keeps the
            // existing FontFamily object.
            if (textbox.FontFamily.Source != name)
            {
                textbox.FontFamily = new System.Windows.Media.FontFamily(name);
            }

            // A label without PfsText gets only the text box changes, with no history entry and no
            // drawing update.
            if (_label != null && _label.PfsText != null)
            {
                _drawing.Flowsheet.AddToHistory(pfslib.HistoryCode.UI, pfslib.HistorySubcode.UI_TextChange,
                        _label.PfsText, "Text Attrib Change", false);
                // The colour reaches the model as the brush's ToString text, which for a
                // SolidColorBrush is its #AARRGGBB form.
                _label.PfsText.ChangeAttrib(TextColor.Fill.ToString(), textbox.FontSize, name,
                    Bold.IsChecked.Value, Italic.IsChecked.Value, Underscore.IsChecked.Value);
            }
            else if (_element != null)
            {
                // A text element not on a cloud gets no history entry, but the drawing is still
                // updated.
                if (_element.OnCloud != null)
                {
                    _drawing.Flowsheet.AddToHistory(pfslib.HistoryCode.UI, pfslib.HistorySubcode.UI_DrawChange,
                            _drawing.ElementsMap[_element.OnCloud], "Cloud Text Attrib Change", false);
                    _element.OnCloud.Text.ChangeAttrib(TextColor.Fill.ToString(), textbox.FontSize, name,
                        Bold.IsChecked.Value, Italic.IsChecked.Value, Underscore.IsChecked.Value);
                }
                _drawing.Update(_element);
            }
            // The SizeChanged handler is attached once, however often the same text box is
            // applied.
            textbox.SizeChanged -= new SizeChangedEventHandler(textbox_SizeChanged);
            textbox.SizeChanged += new SizeChangedEventHandler(textbox_SizeChanged);
        }

        private void textbox_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A held label takes precedence over a text element, in the same order as ApplyText.
            if (_label != null)
            {
                _label.SizeChange();
            }
            else if (_element is IconCtrl.Text)
            {
                ((IconCtrl.Text)_element).SizeChange();
            }
        }

        private void ColorClick(object sender, RoutedEventArgs e)
        {
            Button mycolor = (Button)sender;
            if (mycolor == _colorbutton)
                return; //no change
            // Only one swatch button is highlighted at a time: the old one loses its border before
            // the new one gets a brown one.
            if (_colorbutton != null)
            {
                _colorbutton.BorderBrush = Brushes.Transparent;
            }
            mycolor.BorderBrush = Brushes.Brown;
            _colorbutton = mycolor;
        }

        private void ColorList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListView colorList = (ListView)sender;
            int index = colorList.SelectedIndex;

            // A change that removes the selection gives index -1, which picks no colour.
            if (index < 0)
                return;
            // The list index reads the matching string from _hexcolors.
            Color co = ColorFromString(_hexcolors[index]);

            // Routing goes in order: the stroke button; then the text button, or any label or text
            // element whatever button is set; then the fill button; else an arrow takes the
            // colour. A plain shape with none of these buttons clicked gets nothing.
            if (_colorbutton == StrokeColorButton)
            {
                StrokeColor.Fill = new SolidColorBrush(co);
                // The sample follows the swatch so that Apply, which copies from the sample, uses
                // the new colour.
                StrokeSample.Stroke = StrokeColor.Fill;
            }
            else if (_colorbutton == TextColorButton || _label != null || 
                (_element != null && _element is IconCtrl.Text))
            {
                TextColor.Fill = new SolidColorBrush(co);
            }
            else if (_colorbutton == FillColorButton)
            {
                FillColor.Fill = new SolidColorBrush(co);
            }
            else if (_element != null &&_element is IconCtrl.Arrow)
            {
                ArrowColor.Fill = new SolidColorBrush(co);
            }
        }

        private Color ColorFromString(string color)
        {
            // Fixed offsets after the leading '#': for "#FF0000FF", alpha is FF (255), red 00,
            // green 00 and blue FF (255).
            byte a = Byte.Parse(color.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
            byte r = Byte.Parse(color.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
            byte g = Byte.Parse(color.Substring(5, 2), System.Globalization.NumberStyles.HexNumber);
            byte b = Byte.Parse(color.Substring(7, 2), System.Globalization.NumberStyles.HexNumber);

            return Color.FromArgb(a, r, g, b);
        }

        /// <summary>
        /// Updates the sample line as the user types, so the shape's Apply copies exactly what the
        /// preview shows. Values are read with the invariant culture, as Load wrote them; text that
        /// does not parse yet, such as a lone minus sign, is ignored.
        /// </summary>
        private void TB_KeyUp(object sender, KeyEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            // Boxes are told apart by control name, so renaming one in the XAML stops its preview.
            if (textBox.Name == "Thickness")
            {
                if (!String.IsNullOrEmpty(textBox.Text))
                {
                    double val;
                    if (Double.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out val))
                        StrokeSample.StrokeThickness = val;
                }
            }
            else if (textBox.Name == "DashArray")
            {
                // Splits on spaces as the arrow branch in Apply does, skipping empty entries and
                // values not yet typed in full.
                string[] darray = textBox.Text.Split(' ');
                DoubleCollection dcollect = new DoubleCollection();
                foreach (string val in darray)
                {
                    double d;
                    if (Double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out d))
                    {
                        dcollect.Add(d);
                    }
                }
                // An empty box gives an empty collection, which draws a solid line.
                StrokeSample.StrokeDashArray = dcollect;
            }
        }

        private void FontFamily_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
    }
}
