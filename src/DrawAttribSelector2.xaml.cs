/*
 * Edits the look of one drawing element or text label in a window: stroke, fill and dashes for
 * shapes; line, colour and arrowheads for arrows; colour and font for text. A Load call stores the
 * target, and the controls are filled from it only once all four colour pickers have raised
 * Loaded. The pickers then report choices into string fields that hold a colour name or the words
 * "Default" or "None". Apply resolves those strings to brushes and writes them and the other
 * control values back to the shape or text box. For most targets it also records the change in the
 * flowsheet history and asks the drawing to update. Colour names and "#AARRGGBB" strings are
 * translated both ways through two maps built from the Colors class.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Reflection;

using pfslib;
using IconCtrl;
using Text = IconCtrl.Text;
using Arrow = IconCtrl.Arrow;

namespace PfsCtrl
{
    public partial class DrawAttribSelector2 : Window
    {
        /// <summary>
        /// True between the window's Loaded and Unloaded events; read through Opened.
        /// </summary>
        private bool _open = false;
        /// <summary>
        /// Maps each property name of the Colors class to its "#AARRGGBB" string, for example
        /// "Black" to "#FF000000"; ColorFromString reads it.
        /// </summary>
        private Dictionary<string, string> _colormap;
        /// <summary>
        /// Maps each colour string back to a single name; where several names share one value, the
        /// first name reflection returns keeps it.
        /// </summary>
        private Dictionary<string, string> _revcolormap;

        /// <summary>
        /// Holds the flowsheet history and the element map used as the history key; every Apply
        /// that reaches a history call needs it, and the target must be in ElementsMap.
        /// </summary>
        private Drawing _drawing = null;
        /// <summary>
        /// The target being edited. When both this and _label are set, LoadElement and Apply use
        /// this one, while ApplyText and the size handler prefer the label.
        /// </summary>
        private Element _element = null;
        private Label _label = null;
        private System.Windows.Controls.Button _colorbutton = null;
        /// <summary>
        /// When true, Apply ends by setting DialogResult, which WPF allows only for a window shown
        /// with ShowDialog.
        /// </summary>
        private bool _modal;

        /// <summary>
        /// Counts the Loaded events of the four colour pickers; the controls are filled from the
        /// target only when the count equals 4.
        /// </summary>
        private int _colorselectionloaded = 0;

        /// <summary>
        /// Hold colour names or the words "Default" and "None", which are resolved specially. They
        /// become brushes only in Apply or ApplyText, except the stroke, which also drives the
        /// sample line at once.
        /// </summary>
        private string _strokecolor;
        private string _fillcolor;
        private string _textcolor;
        private string _arrowcolor;

        /// <summary>
        /// LoadColors must run before any picker reports a colour or any target is loaded, since
        /// both look up the maps. All four pickers share one Loaded counter and one ColorSelected
        /// handler, which tells them apart by Name.
        /// </summary>
        public DrawAttribSelector2(Drawing drawing, bool modal)
        {
            _modal = modal;
            InitializeComponent();
            _drawing = drawing;

            LoadColors();
            _colorselectionloaded = 0;
            this.Loaded += new RoutedEventHandler(DrawAttribSelector_Loaded);
            this.Unloaded += new RoutedEventHandler(DrawAttribSelector_Unloaded);
            StrokeColorSelection.Loaded += new System.Windows.RoutedEventHandler(ColorSelection_Loaded);
            FillColorSelection.Loaded += new System.Windows.RoutedEventHandler(ColorSelection_Loaded);
            TextColorSelection.Loaded += new System.Windows.RoutedEventHandler(ColorSelection_Loaded);
            ArrowColorSelection.Loaded += new System.Windows.RoutedEventHandler(ColorSelection_Loaded);
            StrokeColorSelection.ColorSelected += new EventHandler(ColorSelection_ColorSelected);
            FillColorSelection.ColorSelected += new EventHandler(ColorSelection_ColorSelected);
            TextColorSelection.ColorSelected += new EventHandler(ColorSelection_ColorSelected);
            ArrowColorSelection.ColorSelected += new EventHandler(ColorSelection_ColorSelected);
        }

        /// <summary>
        /// Dispatches on the reporting picker's Name; a picker whose name is none of these four
        /// changes nothing.
        /// </summary>
        private void ColorSelection_ColorSelected(object sender, EventArgs e)
        {
            ColorSelection colorselection = sender as ColorSelection;
            switch (colorselection.Name)
            {
                case "StrokeColorSelection":
                    _strokecolor = colorselection.Color;
                    // The sample line shows "Default" as black and "None" as transparent, the same
                    // rules Apply uses for arrows and text; "Red" gives an opaque red stroke.
                    string sample_upstream_color = "Black";
                    if (_strokecolor == "None")
                        sample_upstream_color = "Transparent";
                    else if (_strokecolor != "Default")
                        sample_upstream_color = _strokecolor;
                    Color tcolor = ColorFromString(sample_upstream_color);
                    StrokeSample.Stroke = new System.Windows.Media.SolidColorBrush(tcolor);
                    break;
                case "FillColorSelection":
                    // Fill, text and arrow colours take effect only when Apply runs.
                    _fillcolor = colorselection.Color;
                        break;
                case "TextColorSelection":
                    _textcolor = colorselection.Color;
                        break;
                case "ArrowColorSelection":
                    _arrowcolor = colorselection.Color;
                    break;
            }
        }

        /// <summary>
        /// Accepts a "#AARRGGBB" string or a colour name looked up in _colormap. For example,
        /// "Black" becomes "#FF000000" and parses as alpha 255 with red, green and blue 0. A name
        /// missing from the map makes the dictionary throw, and a hex string needs all eight digits
        /// with alpha first.
        /// </summary>
        private Color ColorFromString(string color)
        {
            if (color[0] != '#')
                color = _colormap[color];

            byte a = byte.Parse(color.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
            byte r = byte.Parse(color.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
            byte g = byte.Parse(color.Substring(5, 2), System.Globalization.NumberStyles.HexNumber);
            byte b = byte.Parse(color.Substring(7, 2), System.Globalization.NumberStyles.HexNumber);
            return Color.FromArgb(a, r, g, b);
        }

        /// <summary>
        /// Runs once per picker. On the fourth call it fills the controls from whatever target Load
        /// stored earlier, preferring the element over the label.
        /// </summary>
        private void ColorSelection_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            _colorselectionloaded++;
            if (_colorselectionloaded == 4)
            {
                if (_element != null)
                    LoadElement();
                else if (_label != null)
                {
                    TextBox text = _label.TextBox;
                    LoadText(text);
                }
            }
        }

        /// <summary>
        /// Walks the public static properties of Colors by reflection, so both maps hold exactly
        /// the named colours. ConvColor can turn a hex string back into a name only if it is one of
        /// these.
        /// </summary>
        private void LoadColors()
        {
            _colormap = new Dictionary<string, string>();
            _revcolormap = new Dictionary<string, string>();

            foreach (PropertyInfo pinfo in typeof(System.Windows.Media.Colors).GetProperties())
            {
                Color color = (Color)pinfo.GetValue(null, null);
                string name = pinfo.Name;
                string hex = color.ToString();
                _colormap.Add(name, hex);
                // Colours sharing one value keep only the first name in the reverse map.
                if (!_revcolormap.ContainsKey(hex))
                    _revcolormap.Add(hex, name);
            }
        }

        /// <summary>
        /// Clears the element target but keeps _label and the picker count.
        /// </summary>
        void DrawAttribSelector_Unloaded(object sender, RoutedEventArgs e)
        {
            _open = false;
            _element = null;
        }

        /// <summary>
        /// Fills the combo box named FontFamily, not the media type, with system font family names
        /// in sorted order. LoadText later selects an entry by the family's Source string.
        /// </summary>
        private void DrawAttribSelector_Loaded(object sender, RoutedEventArgs e)
        {
            System.Collections.ArrayList families = new System.Collections.ArrayList();
            foreach (FontFamily ff in System.Windows.Media.Fonts.SystemFontFamilies)
                families.Add(ff.Source);

            families.Sort();

            //Populate the ComboBox
            foreach (string name in families)
                FontFamily.Items.Add(name);

            _open = true;
        }

        public bool Opened { get { return _open; } }

        public void Load(Element element)
        {
            // The controls are filled once all colour pickers have loaded, or at once when they
            // have.
            if (element is IconCtrl.Text)
            {
                // A Text element is kept even when it has no Shape; it is edited through its
                // TextBox.
                _element = element;
            }
            else if (element == null || element.Shape == null)
            {
                _element = null;
                // Clearing the element blanks only the type label, so the other controls keep
                // their last values; _label is not touched.
                ObjectType.Text = "";
            }
            else
            {
                _element = element;
            }
            if (_colorselectionloaded == 4)
                LoadElement();
        }

        /// <summary>
        /// Picks one of three layouts by element type: Text elements go to LoadText, arrows show
        /// the arrow group, and other shapes show the shape group. In the Visibility lines,
        /// Element, Arrow and Text are the window's groups, while the casts use the IconCtrl types.
        /// </summary>
        private void LoadElement()
        {
            if (_element == null)
                return;

            if (_element is IconCtrl.Text)
            {
                Text enclosure = (Text)_element;
                LoadText(enclosure.TextBox);
                return;
            }

            Text.Visibility = System.Windows.Visibility.Collapsed;

            Element element = _element;

            if (element is IconCtrl.Arrow)
            {
                Element.Visibility = System.Windows.Visibility.Collapsed;
                Arrow.Visibility = System.Windows.Visibility.Visible;

                // element.Stroke is a colour string; ConvColor turns a hex value into its name for
                // the picker.
                _arrowcolor = ConvColor(element.Stroke);
                ArrowColorSelection.SetColor(_arrowcolor);
                
                ArrowLineThickness.Text = element.Shape.StrokeThickness.ToString();
                // Dashes are shown joined by single spaces, so 4 and 2 appear as "4 2", the form
                // Apply splits again.
                ArrowLineDashArray.Text = String.Join(" ", element.Shape.StrokeDashArray);

                // ArrowAttached is a bit set where 0x1 marks an arrow at the start and 0x2 one at
                // the end. The size lists are set only for ends that have an arrow.
                ArrowAtStart.IsChecked = (element.ArrowAttached & 0x1) != 0;
                if (ArrowAtStart.IsChecked.Value)
                {
                    // Sizes are 1-based strings while the list index is 0-based, so size 3 selects
                    // index 2.
                    int size = int.Parse(element.ArrowSize(true));
                    ArrowSizeStart.SelectedIndex = size - 1;
                }
                ArrowAtEnd.IsChecked = (element.ArrowAttached & 0x2) != 0;
                if (ArrowAtEnd.IsChecked.Value)
                {
                    int size = int.Parse(element.ArrowSize(false));
                    ArrowSizeEnd.SelectedIndex = size - 1;
                }
            }
            else
            {
                Element.Visibility = System.Windows.Visibility.Visible;
                Arrow.Visibility = System.Windows.Visibility.Collapsed;

                ObjectType.Text = element.GetType().Name;
                Thickness.Text = element.Shape.StrokeThickness.ToString();
                DashArray.Text = String.Join(" ", element.Shape.StrokeDashArray);
                
                _strokecolor = ConvColor(element.Stroke);
                StrokeColorSelection.SetColor(_strokecolor);
                // The sample line copies the shape's own brush, thickness and dashes. Apply later
                // copies them back from the sample, so the Thickness and DashArray boxes reach the
                // shape only through it.
                StrokeSample.Stroke = element.Shape.Stroke;
                StrokeSample.StrokeThickness = element.Shape.StrokeThickness;
                StrokeSample.StrokeDashArray = element.Shape.StrokeDashArray;
                _fillcolor = ConvColor(element.Fill);
                FillColorSelection.SetColor(_fillcolor);
            }
        }

        /// <summary>
        /// A null label clears the current one. The controls are filled once the colour pickers
        /// have loaded, or at once when they have.
        /// </summary>
        public void Load(Label label)
        {
            if (label == null)
            {
                _label = null;
                return;
            }

            _label = label;
            if (_colorselectionloaded == 4)
                LoadText(label.TextBox);
        }

        /// <summary>
        /// Serves both a label's TextBox and a Text element's TextBox, showing only the text group.
        /// </summary>
        private void LoadText(TextBox text)
        {
            Element.Visibility = System.Windows.Visibility.Collapsed;
            Text.Visibility = System.Windows.Visibility.Visible;

            Arrow.Visibility = System.Windows.Visibility.Collapsed;
 
            // The brush's text form is a "#AARRGGBB" string, which ConvColor maps to a name, so
            // black text shows as "Black".
            _textcolor = ConvColor(text.Foreground.ToString());
            TextColorSelection.SetColor(_textcolor);
            FontSize.Text = text.FontSize.ToString();
            // Selects the combo entry whose text equals the family's Source name, as filled in by
            // the window's Loaded handler.
            FontFamily.SelectedValue = text.FontFamily.Source;
            Bold.IsChecked = text.FontWeight != System.Windows.FontWeights.Normal;
            Italic.IsChecked = text.FontStyle != FontStyles.Normal;
            // Underline shows as set only when the first decoration is an underline; any other
            // decoration leaves it clear.
            if (text.TextDecorations != null && text.TextDecorations.Count > 0 && text.TextDecorations[0].Location == TextDecorationLocation.Underline)
                Underscore.IsChecked = true;
            else
                Underscore.IsChecked = false;
        }

        /// <summary>
        /// Maps a "#AARRGGBB" string to its colour name through _revcolormap. Any other string,
        /// such as a name, "Default" or "None", passes through unchanged. A hex value needs a named
        /// colour to be found in the map.
        /// </summary>
        private string ConvColor(string color)
        {
            if (color[0] == '#')
                return _revcolormap[color];
            return color;
        }

        /// <summary>
        /// Writes the controls to the stored target, the element first and otherwise the label. The
        /// arrow and shape branches set the shape and call ExtractProperty. They then add a history
        /// entry keyed by the element's ElementsMap value and call Update.
        /// </summary>
        private void Apply(object sender, RoutedEventArgs e)
        {
            if (_element != null)
            {
                if (_element is IconCtrl.Text)
                {
                    Text enclosure = (Text)_element;
                    ApplyText(enclosure.TextBox);
                }
                else if (_element is IconCtrl.Arrow)
                {
                    _element.Shape.StrokeThickness = double.Parse(ArrowLineThickness.Text);
                    // Repeated spaces give empty pieces, which are skipped, so "4  2" gives the
                    // dashes 4 and 2.
                    string[] strdasharray = ArrowLineDashArray.Text.Split(' ');
                    DoubleCollection dasharray = new DoubleCollection();
                    foreach (string strnum in strdasharray)
                    {
                        if (!String.IsNullOrEmpty(strnum))
                            dasharray.Add(double.Parse(strnum));
                    }
                    _element.Shape.StrokeDashArray = dasharray;
                        
                    string upstream_color = "Black";
                    // For arrows, "Default" resolves to black and "None", which an arrow without a
                    // stroke brings, to transparent, as on the sample line.
                    if (_arrowcolor == "None")
                        upstream_color = "Transparent";
                    else if (_arrowcolor != "Default")
                        upstream_color = _arrowcolor;

                    Color color = ColorFromString(upstream_color);
                    _element.Shape.Stroke = new System.Windows.Media.SolidColorBrush(color);
                    _element.ExtractProperty();

                    Arrow arrow = (Arrow)_element;
                    // AddArrow is called only when a checkbox differs from the current bit: with
                    // true when the box is now checked and false when it is now clear. An
                    // unchanged end is left alone.
                    if (ArrowAtStart.IsChecked.Value && (arrow.ArrowAttached & 0x1) == 0)
                        arrow.AddArrow("ArrowAtStart", true);
                    else if (!ArrowAtStart.IsChecked.Value && (arrow.ArrowAttached & 0x1) != 0)
                        arrow.AddArrow("ArrowAtStart", false);
                    if (ArrowAtEnd.IsChecked.Value && (arrow.ArrowAttached & 0x2) == 0)
                        arrow.AddArrow("ArrowAtEnd", true);
                    else if (!ArrowAtEnd.IsChecked.Value && (arrow.ArrowAttached & 0x2) != 0)
                        arrow.AddArrow("ArrowAtEnd", false);

                    // Every checked end gets SetupArrow with the new stroke brush and size,
                    // whether or not it already existed.
                    if (ArrowAtStart.IsChecked.Value)
                    {
                        // With nothing selected the index is -1, which gives 0 and is raised to
                        // size 1; index 2 gives size 3.
                        int arrowsize = ArrowSizeStart.SelectedIndex + 1;
                        if (arrowsize == 0)
                            arrowsize = 1;
                        arrow.SetupArrow(true, _element.Shape.Stroke, arrowsize.ToString());
                    }
                    if (ArrowAtEnd.IsChecked.Value)
                    {
                        int arrowsize = ArrowSizeEnd.SelectedIndex + 1;
                        if (arrowsize == 0)
                            arrowsize = 1;
                        arrow.SetupArrow(false, _element.Shape.Stroke, arrowsize.ToString());
                        
                    }

                    _drawing.Flowsheet.AddToHistory(HistoryCode.Change, HistorySubcode.ChangeUnitAttrib, _drawing.ElementsMap[_element], "Arrow Attrib Change");

                    _drawing.Update(_element);
                }
                else
                {
                    // The sample line already holds the edited stroke, thickness and dashes, set
                    // by LoadElement, the stroke picker or the key-up handler.
                    _element.Shape.Stroke = StrokeSample.Stroke;
                    _element.Shape.StrokeThickness = StrokeSample.StrokeThickness;
                    _element.Shape.StrokeDashArray = StrokeSample.StrokeDashArray;

                    // "None" removes the fill with a null brush, unlike arrows and text, where
                    // "None" means transparent; "Default" fills black.
                    if (_fillcolor == "None")
                        _element.Shape.Fill = null;
                    else
                    {
                        string upstream_color = "Black";
                        if (_fillcolor != "Default")
                            upstream_color = _fillcolor;
                        Color color = ColorFromString(upstream_color);
                        _element.Shape.Fill = new System.Windows.Media.SolidColorBrush(color);
                    }
                    _element.ExtractProperty();

                    // The element's type name labels the history entry, with Path recorded as Arc.
                    string type = _element.GetType().Name;
                    if (type == "Path")
                        type = "Arc";

                    _drawing.Flowsheet.AddToHistory(HistoryCode.Change, HistorySubcode.ChangeUnitAttrib, _drawing.ElementsMap[_element], type + " Attrib Change");

                    _drawing.Update(_element);
                }
            }
            else if (_label != null)
            {
                TextBox text = _label.TextBox;
                ApplyText(text);
            }

            // A non-modal window is not closed here, so further changes can follow.
            if (_modal)
            {
                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// Writes colour, weight, style, underline, size and family to the text box. It then
        /// records the change on the model text behind it: a label's PfsText first, otherwise the
        /// cloud the element sits on.
        /// </summary>
        private void ApplyText(TextBox textbox)
        {
            string upstream_color = "Black";
            if (_textcolor == "None")
                upstream_color = "Transparent";
            else if (_textcolor != "Default")
                upstream_color = _textcolor;
            Color color = ColorFromString(upstream_color);
            textbox.Foreground = new System.Windows.Media.SolidColorBrush(color);

            textbox.FontWeight = (Bold.IsChecked.Value ? FontWeights.Bold : FontWeights.Normal);
            textbox.FontStyle = (Italic.IsChecked.Value ? FontStyles.Italic : FontStyles.Normal);
            textbox.TextDecorations = (Underscore.IsChecked.Value ? TextDecorations.Underline : null);
            textbox.FontSize = double.Parse(FontSize.Text);

            string familysource = (string)FontFamily.SelectedValue;
            // A new FontFamily is created only when the chosen name differs from the current one.
            if (textbox.FontFamily.Source != familysource)
                textbox.FontFamily = new System.Windows.Media.FontFamily(familysource);

            if(_label != null && _label.PfsText != null)
            {
                _drawing.Flowsheet.AddToHistory(HistoryCode.Change, HistorySubcode.ChangeText, _label.PfsText, "Text Attrib Change");
                // ChangeAttrib receives the resolved colour name, so "Default" arrives as "Black"
                // and "None" as "Transparent".
                _label.PfsText.ChangeAttrib(upstream_color, textbox.FontSize, familysource, Bold.IsChecked.Value, Italic.IsChecked.Value, Underscore.IsChecked.Value);
            }
            else if (_element != null)
            {
                if (_element.OnCloud != null)
                {
                    // The history entry is keyed by the cloud's map entry rather than the
                    // element's, and is added before the cloud text changes.
                    _drawing.Flowsheet.AddToHistory(HistoryCode.Change, HistorySubcode.ChangeUnitAttrib, _drawing.ElementsMap[_element.OnCloud], "Cloud Text Attrib Change");
                    _element.OnCloud.Text.ChangeAttrib(upstream_color, textbox.FontSize, familysource, Bold.IsChecked.Value, Italic.IsChecked.Value, Underscore.IsChecked.Value);
                }
                // Update runs for the element whether or not it sits on a cloud.
                _drawing.Update(_element);
            }

            // Attached once, however often the same text box is applied.
            textbox.SizeChanged -= new SizeChangedEventHandler(textbox_SizeChanged);
            textbox.SizeChanged += new SizeChangedEventHandler(textbox_SizeChanged);
        }

        void textbox_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A loaded label takes priority over the element. Otherwise a Text element lays
            // itself out; a shape loaded since the text was applied has nothing to resize.
            if (_label != null)
                _label.SizeChange();
            else if (_element is Text)
            {
                Text element = (Text)_element;
                element.SizeChange();
            }
        }

        private void TB_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only the boxes named Thickness and DashArray drive the sample line; any other sender
            // is ignored.
            System.Windows.Controls.TextBox textbox = (System.Windows.Controls.TextBox)sender;
            if (textbox.Name == "Thickness")
            {
                // An empty thickness field, or one not yet a number (a lone minus sign), is
                // ignored so that typing does not throw.
                if (!String.IsNullOrEmpty(textbox.Text))
                {
                    double thickness;
                    if (double.TryParse(textbox.Text, out thickness))
                        StrokeSample.StrokeThickness = thickness;
                }
            }
            else if (textbox.Name == "DashArray")
            {
                // The text is split on single spaces and empty or unfinished pieces are dropped, so
                // "4  2" gives the dashes 4 and 2, and an empty field gives a solid line.
                string[] strdasharray = textbox.Text.Split(' ');
                DoubleCollection dasharray = new DoubleCollection();
                foreach (string strnum in strdasharray)
                {
                    double dash;
                    if (double.TryParse(strnum, out dash))
                        dasharray.Add(dash);
                }
                // The sample, not the text box, carries the dashes to the shape in Apply.
                StrokeSample.StrokeDashArray = dasharray;
            }
        }

        /// <summary>
        /// Left empty; ApplyText reads the selected family straight from the combo box.
        /// </summary>
        private void FontFamily_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
    }
}
