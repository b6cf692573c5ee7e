using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;

namespace IconEditorPanel
{
    /// <summary>
    /// The icon editor: an IconCtrl.IconCtrl (Icon) shown twice its size about the middle of the
    /// panel, with a tool bar to save, to add a shape, to place the model's ports that the icon
    /// lacks and to delete the selected shape or port. SaveIcon is raised when the user asks to save.
    /// </summary>
    public class IconEditorPanel : UserControl
    {
        private Button _save = new Button();
        private ComboBox _ports = new ComboBox();
        private ComboBox _types = new ComboBox();
        private ComboBox _shapes = new ComboBox();
        private Dictionary<string, int> _portio = new Dictionary<string, int>();

        public event EventHandler SaveIcon;

        public IconEditorPanel()
        {
            Icon = new IconCtrl.IconCtrl(false);
            _save.Content = "Save";
            _save.Click += (s, e) =>
            {
                if (SaveIcon != null)
                    SaveIcon(this, EventArgs.Empty);
            };
            _shapes.ItemsSource = new string[] { "Rectangle", "Ellipse", "Line", "Polygon", "Polyline", "Path" };
            _shapes.SelectedIndex = 0;
            Button shape = new Button();
            shape.Content = "Add Shape";
            shape.Click += (s, e) => Icon.AddShape((string)_shapes.SelectedItem);
            Button add = new Button();
            add.Content = "Add Port";
            add.Click += AddPort_Click;
            Button delete = new Button();
            delete.Content = "Delete";
            delete.Click += (s, e) => Icon.DeleteSelected();
            _ports.Width = 120;
            _types.Width = 100;
            ToolBar bar = new ToolBar();
            bar.Items.Add(_save);
            bar.Items.Add(new Separator());
            bar.Items.Add(_shapes);
            bar.Items.Add(shape);
            bar.Items.Add(_ports);
            bar.Items.Add(_types);
            bar.Items.Add(add);
            bar.Items.Add(delete);
            Canvas field = new Canvas();
            field.ClipToBounds = true;
            field.Background = Brushes.White;
            Icon.RenderTransform = new ScaleTransform(2, 2);
            field.Children.Add(Icon);
            field.SizeChanged += (s, e) =>
            {
                Canvas.SetLeft(Icon, e.NewSize.Width / 2);
                Canvas.SetTop(Icon, e.NewSize.Height / 2);
            };
            DockPanel dock = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            dock.Children.Add(bar);
            dock.Children.Add(field);
            Content = dock;
        }

        public IconCtrl.IconCtrl Icon { get; private set; }

        /// <summary>
        /// The icon library document.
        /// </summary>
        public XmlDocument IconDoc { get; set; }

        public Window OwnerWindow { get; set; }

        /// <summary>
        /// kbase: a KBase icon; pid: its ports take a line type; type45: an icon of type 4 or 5 (Icon.ABE).
        /// </summary>
        public void SetKBase(bool kbase, bool pid, bool type45)
        {
            Icon.KBase = kbase;
            Icon.ABE = type45;
            _types.Visibility = pid ? Visibility.Visible : Visibility.Collapsed;
        }

        public void EnableSave(bool enable)
        {
            _save.IsEnabled = enable;
        }

        public void LoadGradientBase(XmlNode gradients)
        {
            Icon.GradientsNode = gradients;
        }

        public void LoadIcon(XmlNode node, XmlNamespaceManager ns)
        {
            LoadIcon(node, ns, new List<string>(), new List<string>(), new List<string>(), new List<string>());
        }

        /// <summary>
        /// Shows the icon, and offers the model's ports that it does not show yet.
        /// </summary>
        public void LoadIcon(XmlNode node, XmlNamespaceManager ns, List<string> inports, List<string> outports, List<string> biports, List<string> porttypes)
        {
            Icon.LoadIcon(node, ns, null);
            _portio.Clear();
            foreach (string name in inports)
                _portio[name] = 0;
            foreach (string name in outports)
                _portio[name] = 1;
            foreach (string name in biports)
                _portio[name] = -1;
            foreach (IconCtrl.Port port in Icon.Ports)
                _portio.Remove(port.Name);
            _ports.ItemsSource = new List<string>(_portio.Keys);
            _types.ItemsSource = Icon.PortTypes.Count > 0 ? Icon.PortTypes : porttypes;
            _types.SelectedIndex = 0;
        }

        private void AddPort_Click(object sender, RoutedEventArgs e)
        {
            string name = _ports.SelectedItem as string;
            if (name == null)
                return;
            Icon.AddPort(name, _portio[name], _types.SelectedItem as string);
            _portio.Remove(name);
            _ports.ItemsSource = new List<string>(_portio.Keys);
        }
    }
}
