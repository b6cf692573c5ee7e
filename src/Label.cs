/*
 * Shows a label on a canvas as an editable text box, or a centered text block, with a transparent
 * rectangle behind it. On load that rectangle is wrapped in an IconCtrl.Rectangle, which then
 * carries the label's resize handles, highlight and position. Focus makes the box editable. Losing
 * focus makes it read-only, resizes the rectangle to the text plus a 10-unit margin and, if the
 * text changed, writes it back to the pfslib.Text model with history. Several methods cast
 * RenderTransform to a TransformGroup and expect the ScaleTransform at index 0 and the positioning
 * TranslateTransform at index 1. Most handlers dereference Container without a null check, so it
 * must be set before the label receives input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using pfslib;
using IconCtrl;
using System.Windows.Media;

namespace PfsCtrl
{
public class Label : Pfsobj
{
    /// <summary>
    /// Backing model text. Its Content holds newlines as literal backslash-n markers and is what
    /// the box text is compared against when focus is lost.
    /// </summary>
    pfslib.Text _pfsText = null;
    TextBox _textbox = null;
    /// <summary>
    /// Plain rectangle sized to the text plus 10. After load it is taken out of Children and
    /// wrapped by _rectangle, but it stays the size reference written to the model.
    /// </summary>
    System.Windows.Shapes.Rectangle _rectbox = null;
    IconCtrl.Rectangle _rectangle = null;
    string _original = null;
    /// <summary>
    /// Last known width of _rectbox. Resized divides the new width by it to scale the font, so it
    /// is refreshed every time the rectangle width changes.
    /// </summary>
    double _width = 0;

    /// <summary>
    /// Used when the label comes from XAML: it only wires handlers, and the children and
    /// RenderTransform come from the markup.
    /// </summary>
    public Label():
        base()
    {
        Entered = false;
        Loaded += new RoutedEventHandler(Label_Loaded);
        MouseLeftButtonDown += new MouseButtonEventHandler(Label_MouseLeftButtonDown);
        GotKeyboardFocus += new KeyboardFocusChangedEventHandler(Label_GotKeyboardFocus);
    }

    public Label(double x, double y)
    {
        Entered = false;
        Loaded += new RoutedEventHandler(Label_Loaded);
        MouseLeftButtonDown += new MouseButtonEventHandler(Label_MouseLeftButtonDown);
        GotKeyboardFocus += new KeyboardFocusChangedEventHandler(Label_GotKeyboardFocus);

        // Index 0 is the scale and index 1 the position, the two slots read by position elsewhere.
        // The third, zero translate is not read in this class.
        TransformGroup group = new TransformGroup();
        group.Children.Add(new ScaleTransform(1, 1));
        group.Children.Add(new TranslateTransform(x, y));
        group.Children.Add(new TranslateTransform(0, 0));
        RenderTransform = group;

        // The 30x30 rectangle at (-5,-15) sits 5 units left of and above the text box placed at
        // (0,-10).
        _rectbox = new System.Windows.Shapes.Rectangle();
        _rectbox.Fill = Brushes.Transparent;
        _rectbox.Height = 30;
        _rectbox.Width = 30;
        _width = _rectbox.Width;
        Canvas.SetTop(_rectbox, -15);
        Canvas.SetLeft(_rectbox, -5);
        Children.Add(_rectbox);

        _textbox = new TextBox();
        _textbox.FontSize = 15;
        _textbox.Foreground = Brushes.Black;
        _textbox.Text = "";
        _textbox.Background = Brushes.Beige;
        _textbox.BorderThickness = new Thickness(2);
        _textbox.TextAlignment = TextAlignment.Center;
        // Typed newlines are later stored as backslash-n markers, and MultiLine turns them back on
        // load.
        _textbox.AcceptsReturn = true;
        Canvas.SetTop(_textbox, -10);
        Canvas.SetLeft(_textbox, 0);
        Children.Add(_textbox);
    }
    /// <summary>
    /// Keeps reference to parent pfsctrl
    /// </summary>
    public PfsCtrl Container { get; set; }
    public int Index { get; set; }
    /// <summary>
    /// When set, the text must be an integer from 1 to 98, keyboard focus never makes the box
    /// editable, and a valid change rebuilds the contents through Update.
    /// </summary>
    public bool Diamond { get; set; }
    /// <summary>
    /// Marks a label owned by a Stream. It may be dragged inside a stream, its text also becomes
    /// the stream group's description, and Delete casts Parent to Stream.
    /// </summary>
    public bool Annotation { get; set; }
    public int DX { get; set; }
    public int DY { get; set; }
    internal pfslib.Text PfsText
    {
        get { return _pfsText; }
        set { _pfsText = value; }
    }
    public TextBox TextBox
    {
        get { return _textbox; }
    }
    public IconCtrl.Rectangle Rectangle
    {
        get { return _rectangle; }
    }
    /// <summary>
    /// Copies scale and position from the other label into this label's existing transform objects
    /// rather than replacing the group, then moves _rectangle's base to the new position. Both
    /// labels need a scale at index 0 and a translate at index 1.
    /// </summary>
    public void ReplaceContents(Label label)
    {
        TransformGroup myGroup = (TransformGroup)RenderTransform;
        TransformGroup newGroup = (TransformGroup)label.RenderTransform;

        ScaleTransform myTransform = (ScaleTransform)myGroup.Children[0];
        ScaleTransform newTransform = (ScaleTransform)newGroup.Children[0];

        myTransform.ScaleX = newTransform.ScaleX;
        myTransform.ScaleY = newTransform.ScaleY;

        TranslateTransform myTranslate = (TranslateTransform)myGroup.Children[1];
        TranslateTransform newTranslate = (TranslateTransform)newGroup.Children[1];

        myTranslate.X = newTranslate.X;
        myTranslate.Y = newTranslate.Y;

        if (_rectangle != null)
        {
            _rectangle.SetBase(myTranslate.X, myTranslate.Y);
        }
    }
    public void SetFocus()
    {
        _textbox.Focus();
    }
    /// <summary>
    /// Dragging starts only for annotations or for labels not inside a Stream or Block, only in
    /// selection mode and only when no ToolTip is set. The press point is measured relative to this
    /// label.
    /// </summary>
    void Label_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (Annotation ||
            (!(Parent is Stream) && !(Parent is Block)))
        {
            if (Container.CursorMode == (int)CursorModeEnum.Selection && ToolTip == null)
            {
                Point pt = e.GetPosition(this);
                Container.DragLabel(this, pt.X, pt.Y);
            }
        }
    }

    void Label_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (Container.CursorMode != (int)CursorModeEnum.Selection ||
            Container.Locked ||
            Container.Selected.Count > 0)
        {
            return;
        }
        // Diamond labels are skipped, so a read-only numeric label stays read-only on focus.
        if (_textbox != null && _textbox.IsReadOnly && !Diamond)
        {
            _textbox.Background = Brushes.Beige;
            _textbox.IsReadOnly = false;
            _textbox.BorderThickness = new Thickness(2);
        }
    }
    /// <summary>
    /// Runs once the element is in the tree, so children supplied by XAML exist. The scan keeps the
    /// last TextBox, TextBlock and plain Rectangle it finds among the children.
    /// </summary>
    void Label_Loaded(object sender, RoutedEventArgs e)
    {
        TextBlock textBlock = null;
        foreach (UIElement element in Children)
        {
            if (element is TextBox)
                _textbox = (TextBox)element;
            else if (element is TextBlock)
                textBlock = (TextBlock)element;
            else if (element is System.Windows.Shapes.Rectangle)
                _rectbox = (System.Windows.Shapes.Rectangle)element;
        }
        // Focus handlers are attached here rather than in the constructor, because a box loaded
        // from XAML is only known after the scan above.
        if (_textbox != null)
        {
            _textbox.GotKeyboardFocus += new KeyboardFocusChangedEventHandler(_textbox_GotKeyboardFocus);
            _textbox.LostKeyboardFocus += new KeyboardFocusChangedEventHandler(_textbox_LostKeyboardFocus);
            _original = _textbox.Text;
            // Checks for the two-character backslash-n marker, not a real newline character.
            if (_original.Contains(@"\n"))
            {
                MultiLine(_original);
            }
        }
        else if (textBlock != null)
        {
            //measure the text
            FormattedText measure = new FormattedText
                 (textBlock.Text,
                 CultureInfo.CurrentUICulture,
                 FlowDirection.LeftToRight,
                 new Typeface(
                     textBlock.FontFamily,
                     textBlock.FontStyle,
                     textBlock.FontWeight,
                     textBlock.FontStretch),
                     textBlock.FontSize,
                     Brushes.Black);
            // Centers the text block on the origin. Measured text 40 wide and 20 high is placed at
            // left -20, top -10.
            double width = measure.Width;
            double height = measure.Height;
            Canvas.SetTop(textBlock, -height / 2);
            Canvas.SetLeft(textBlock, -width / 2);
        }

        // The _rectangle null check keeps a repeated Loaded event from wrapping twice. A 60x25 box
        // gives a 70x35 rectangle.
        if (_rectbox != null && _rectangle == null)
        {
            if (_textbox != null)
            {
                _rectbox.Width = _textbox.ActualWidth + 10;
                _rectbox.Height = _textbox.ActualHeight + 10;
            }
            _width = _rectbox.Width;
            TransformGroup tg = (TransformGroup)RenderTransform;
            // A group with a single child holds only the translation; otherwise the translation is
            // at index 1.
            int i = tg.Children.Count == 1 ? 0 : 1;
            TranslateTransform trans = (TranslateTransform)tg.Children[i];

            // The wrapper is inserted at the plain rectangle's old index, so the drawing order of
            // the children does not change.
            i = Children.IndexOf(_rectbox);
            Children.Remove(_rectbox);
            _rectangle = new IconCtrl.Rectangle(_rectbox, trans.X, trans.Y, true);
            _rectangle.OnPfs = true;
            _rectangle.OnLabel = true;
            // Labels that carry a ToolTip get no resize handles and, per the mouse handler, cannot
            // be dragged.
            if (ToolTip == null)
            {
                _rectangle.AddHandles();
            }
            Children.Insert(i, _rectangle);

            if (Parent is Drawing)
            {
                Drawing parent = (Drawing)Parent;
                _rectangle.IconEditorEvent += new IconEditorEventHandler(parent.element_IconEditorEvent);
            }
            if (Parent is Drawing || Parent is Stream)
            {
                if (Container != null)
                {
                    ContextMenu = Container.Resources["ElementMenu"] as ContextMenu;
                }
            }
        }

        // For a label nested in GroupElements, each ancestor group is told to watch this label and
        // refresh its handles, walking upward. When a Drawing is reached, its editor handler is
        // attached to _rectangle. Any other ancestor ends the walk without attaching it.
        if (Parent is GroupElement)
        {
            GroupElement parent = (GroupElement)Parent;
            while (true)
            {
                parent.GetField(this);//Tell the parent GroupElement which Canvas to watch for resize
                parent.RefreshHandles();
                if (parent.Parent != null && parent.Parent is Drawing)
                {
                    Drawing topParent = (Drawing)parent.Parent;
                    _rectangle.IconEditorEvent += new IconEditorEventHandler(topParent.element_IconEditorEvent);
                    break;
                }
                else if (parent.Parent != null && parent.Parent is GroupElement)
                    parent = (GroupElement)parent.Parent;
                else
                    break; //bad path
            }
        }
    }

    /// <summary>
    /// Rebuilds the box text from backslash-n markers. For "A\nB" it appends "A", a newline and
    /// then "B". Substring(i + 2) skips both marker characters, and a trailing marker leaves an
    /// empty last line. UpdateLayout makes ActualWidth and ActualHeight reflect the new lines
    /// before anything sizes from them.
    /// </summary>
    private void MultiLine(string original)
    {
        _textbox.Text = "";
        string remaining = original;
        while(true)
        {
            int i = remaining.IndexOf(@"\n");
            if (i < 0)
            {
                break;
            }
            else
            {
                string oneLine = remaining.Substring(0, i);
                _textbox.AppendText(oneLine);
                _textbox.AppendText(Environment.NewLine);
                remaining = remaining.Substring(i + 2);
            }
        }
        _textbox.AppendText(remaining);
        _textbox.UpdateLayout();
    }
    /// <summary>
    /// Makes this the drawing's current label, but only in selection mode on an unlocked container.
    /// </summary>
    void _textbox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (Container != null && !Container.Locked && Container.CursorMode == (int)CursorModeEnum.Selection)
        {
            Container.Drawing.SetCurrentLabel(this);
        }
    }
    void _textbox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus moving into a control whose type is named EditorContextMenu counts as still
        // editing, so the box keeps its edit state.
        if (e.NewFocus != null && e.NewFocus.GetType().Name == "EditorContextMenu")
            return;//Still editing icon
        _textbox.IsReadOnly = true;
        _textbox.Background = Brushes.Transparent;
        _textbox.BorderThickness = new Thickness(0);
        // Text that is not an integer, or lies outside 1 to 98, is replaced by the model's content
        // and returns before any resize or history entry. For example "abc", "0" and "99" are
        // rejected, while "12" passes.
        if (Diamond)
        {   //Number must be integer between 1 & 98
            int j = 0;
            if (!int.TryParse(_textbox.Text, out j))
            {
                if (_pfsText != null)
                    _textbox.Text = _pfsText.Content;
                return;
            }
            else if (j <= 0 || j > 98)
            {   //98 is the limit on a pfs
                if (_pfsText != null)
                    _textbox.Text = _pfsText.Content;
                return;
            }
        }
        // Resizing happens before the model update so that SetDimension below stores the new size.
        if (_rectbox != null)
        {
            _rectbox.Width = _textbox.ActualWidth + 10;
            _rectbox.Height = _textbox.ActualHeight + 10;
            _width = _rectbox.Width;
        }
        if (_rectangle != null)
        {
            _rectangle.SetDimension(_textbox.ActualWidth + 10, _textbox.ActualHeight + 10);
        }
        // History entries are added only when the text really changed, and the TEXTPROPS entry is
        // recorded before ChangeText so it keeps the old state. The box's newlines are compared
        // and stored as the backslash-n markers that MultiLine turned into them.
        string text = _textbox.Text.Replace(Environment.NewLine, @"\n");
        if (_pfsText != null && _pfsText.Content != text)
        {
            Container.CurrentFlowsheet.AddToHistory(HistoryCode.FLOWSHEET, HistorySubcode.LABEL_EDIT, null, "Text Change");
            Container.CurrentFlowsheet.AddToHistory(HistoryCode.CHANGE, HistorySubcode.TEXTPROPS, PfsText, "Text Change");
            _pfsText.ChangeText(text);
            _pfsText.SetDimension(_rectbox.Width, _rectbox.Height, false);
            // After the model text changes, a diamond label's children are regenerated from the
            // model through XAML.
            if (Diamond)
            {
                Update(Container.CurrentFlowsheet.Env);
            }
            // The stream's Parent is cast to Group to reach its PfsGroup. The description history
            // entry is added before the description is set. UpdateDescription fills path, which is
            // then passed to Container.UpdateLabels.
            if (Annotation && Parent is Stream)
            {
                GroupObj gPfs = ((Group)((Stream)Parent).Parent).PfsGroup;
                Container.CurrentFlowsheet.AddToHistory(HistoryCode.CHANGE, HistorySubcode.STREAM_DESCRIPTION,
                    gPfs, null);
                gPfs.Description = text;
                List<string> path = new List<string>();
                gPfs.UpdateDescription(ref path);
                Container.UpdateLabels(false, path);
            }
            // Added after every change, so these edits sit between this entry and the LABEL_EDIT
            // entry added first.
            Container.CurrentFlowsheet.AddToHistory(HistoryCode.FLOWSHEET, HistorySubcode.LABEL_COMPLETE);
        }
    }
    /// <summary>
    /// True while the pointer is over the label and OnMouseEnter's conditions held. OnMouseLeave
    /// clears it.
    /// </summary>
    public bool Entered { get; set; }
    /// <summary>
    /// A right-button release on a stream's label sets the stream's DismissSelection flag. The base
    /// handler is not called.
    /// </summary>
    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        if (Parent is Stream)
        {
            ((Stream)Parent).DismissSelection = true;
        }
    }
    /// <summary>
    /// Hover highlight works through _rectangle when the label is wrapped. Otherwise the
    /// second-to-last child is filled gold if it is a plain Rectangle, which matches the
    /// constructor's rectangle-then-box order.
    /// </summary>
    protected override void OnMouseEnter(MouseEventArgs e)
    {
        if (Container.Locked || Container.CursorMode != (int)CursorModeEnum.Selection || Container.Selected.Count > 0)
            return;
        Entered = true;
        if (_rectangle != null)
        {
            _rectangle.Highlight(true, null);
        }
        else
        {
            int child = Children.Count;
            if (child > 1 && Children[child - 2] is System.Windows.Shapes.Rectangle)
            {
                ((System.Windows.Shapes.Rectangle)Children[child - 2]).Fill = Brushes.Gold;
            }
        }
    }
    /// <summary>
    /// Uses the same guards as OnMouseEnter but tolerates a missing Container, and restores the
    /// transparent fill.
    /// </summary>
    protected override void OnMouseLeave(MouseEventArgs e)
    {
        if (Container != null)
        {
            if (Container.Locked || Container.CursorMode != (int)CursorModeEnum.Selection || Container.Selected.Count > 0)
                return;
        }
        Entered = false;
        if (_rectangle != null)
        {
            _rectangle.Highlight(false, null);
        }
        else
        {
            int child = Children.Count;
            if (child > 1 && Children[child - 2] is System.Windows.Shapes.Rectangle)
            {
                ((System.Windows.Shapes.Rectangle)Children[child - 2]).Fill = Brushes.Transparent;
            }
        }
    }

    /// <summary>
    /// Ignores the standalone flag, deletes the label, then clears the container's current object.
    /// </summary>
    public override void Delete(bool standalone)
    {
        Delete();
        Container.UnsetCurObject();
    }
    /// <summary>
    /// Colors only the text box background, separately from the hover highlight on the rectangle.
    /// </summary>
    public void Highlight(bool bOn)
    {
        if (bOn)
        {
            _textbox.Background = Brushes.Gold;
        }
        else
        {
            _textbox.Background = Brushes.Transparent;
        }
    }
    public void Update(Pfsenv env)
    {  //Only used for Block diamond labels
        if (PfsText.Content == null)
            return;//No need to create a new canvas with empty text
        // The model writes its XAML into memory. The position is rewound to 0 so XamlReader reads
        // from the start, and the resulting Canvas replaces this label's children.
        MemoryStream memStrm = new MemoryStream();
        StreamWriter stream = new StreamWriter(memStrm);
        PfsText.GenXaml(env, stream, true, false, false, true);
        stream.Flush();
        memStrm.Position = 0;
        Canvas pfscanvas = System.Windows.Markup.XamlReader.Load(memStrm) as Canvas;
        UpdateContents(pfscanvas);
    }
    /// <summary>
    /// Clears this label's children and copies the loaded canvas's children back to front,
    /// inserting each at index 0 so the original order is kept. Going backward also keeps indices
    /// valid while elements are removed from the loaded canvas. Each element must leave that canvas
    /// first, because a WPF element can have only one visual parent.
    /// </summary>
    public void UpdateContents(Canvas canvas)
    {
        int count = canvas.Children.Count;
        Children.Clear();
        for (int i = count - 1; i >= 0; i--)
        {
            UIElement element = canvas.Children[i];
            // When a wrapper exists, the loaded plain rectangle is not moved. Its Left and Top
            // reposition the existing _rectangle, which takes its place.
            if (element is System.Windows.Shapes.Rectangle && _rectangle != null)
            {
                double x = Canvas.GetLeft(element);
                double y = Canvas.GetTop(element);
                _rectangle.SetPosition(x, y);
                Children.Insert(0, _rectangle);
            }
            else
            {
                if (element is TextBox)
                {
                    _textbox = (TextBox)element;
                    _textbox.GotKeyboardFocus += new KeyboardFocusChangedEventHandler(_textbox_GotKeyboardFocus);
                    _textbox.LostKeyboardFocus += new KeyboardFocusChangedEventHandler(_textbox_LostKeyboardFocus);
                    if (_textbox.Text.Contains(@"\n"))
                    {
                        MultiLine(_textbox.Text);
                    }
                    // Non-annotation boxes resize once laid out, since ActualWidth and
                    // ActualHeight are only valid after layout.
                    if (!Annotation)
                    {
                        _textbox.Loaded += new RoutedEventHandler(_textbox_Loaded);
                    }
                }
                canvas.Children.Remove(element);
                Children.Insert(0, element);
            }
        }
        // The loaded canvas's transform is adopted, and _rectangle's base follows its index-1
        // translation.
        RenderTransform = canvas.RenderTransform;
        if (_rectangle != null)
        {
            TransformGroup group = (TransformGroup)RenderTransform;
            TranslateTransform trans = (TranslateTransform)group.Children[1];
            _rectangle.SetBase(trans.X, trans.Y);
        }
    }

    void _textbox_Loaded(object sender, RoutedEventArgs e)
    {
        SizeChange();
    }

    /// <summary>
    /// The model location is stored as floats and recorded in history unless nohistory is set. The
    /// rectangle's base is moved separately with bx and by.
    /// </summary>
    public void SetLocation(float x, float y, double bx, double by, bool nohistory = false)
    {
        PfsText.SetLocation(Container.CurrentFlowsheet, x, y, nohistory);
        if (_rectangle != null)
        {
            _rectangle.SetBase(bx, by);
        }
    }

    /// <summary>
    /// Runs after _rectangle has been resized. It places the plain rectangle at the wrapper's base
    /// and the box 5 units inside it, then scales the font by the width ratio. Going from 70 to 140
    /// doubles a 15 font to 30. _width is then updated so the next resize is relative to this one.
    /// </summary>
    public void Resized()
    {
        double x, y;
        _rectangle.GetBasePoint(out x, out y);
        Canvas.SetLeft(_rectbox, x);
        Canvas.SetTop(_rectbox, y);
        Canvas.SetLeft(_textbox, x + 5);
        Canvas.SetTop(_textbox, y + 5);
        double width, height;
        _rectangle.GetDimension(out width, out height);
        _rectbox.Width = width;
        _rectbox.Height = height;
        double factor = width / _width;
        _textbox.FontSize *= factor;
        _width = _rectbox.Width;
        if (_pfsText != null)
        {
            Container.CurrentFlowsheet.AddToHistory(HistoryCode.CHANGE, HistorySubcode.TEXTPROPS, _pfsText,
                "Resize Text");
            _pfsText.SetDimension(width, height, true);
        }
    }

    /// <summary>
    /// Records the deletion in history first. An annotation is removed from its stream's children
    /// and its stream's Diamond or Label slot is cleared. Its model text is then dropped from the
    /// stream's Texts and the stream's "annotations" data is refreshed. Any other label is removed
    /// from the Drawing by Index and from the drawing model.
    /// </summary>
    public void Delete()
    {
        Container.CurrentFlowsheet.AddToHistory(HistoryCode.DELETE, HistorySubcode.LABEL,
            PfsText);
        if (Annotation)
        {
            Stream s = (Stream)Parent;
            s.Children.Remove(this);
            if (Diamond)
                s.Diamond = null;
            else
                s.Label = null;
            s.PfsStream.Texts.Remove(PfsText);
            s.PfsStream.UpdateKBaseXml("annotations");
        }
        else
        {
            ((Drawing)Parent).DeleteLabel(Index);
            Container.CurrentFlowsheet.Drawing.RemoveText(PfsText);
        }
    }
    /// <summary>
    /// Does nothing until the label is wrapped. It then syncs the wrapper, the plain rectangle,
    /// _width and the model size to the text plus 10, without a history entry.
    /// </summary>
    public void SizeChange()
    {
        if (_rectangle != null)
        {
            _rectangle.SetDimension(_textbox.ActualWidth + 10, _textbox.ActualHeight + 10);
            _rectbox.Width = _textbox.ActualWidth + 10;
            _rectbox.Height = _textbox.ActualHeight + 10;
            _width = _rectbox.Width;
            _pfsText.SetDimension(_rectbox.Width, _rectbox.Height, false);
        }
    }
}
}
