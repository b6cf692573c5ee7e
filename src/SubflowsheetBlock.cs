/*
 * Shows a hover preview of a block's subflowsheet in a popup, with a "Subflowsheet" tab and a
 * "Unit Spec" tab. The subflowsheet is written out as XAML, parsed into a scaled Canvas, and
 * placed in the first tab. Pressing that tab takes the rendered canvas out of the popup and places
 * it on the main panel. There it is animated from the popup's position and scale to the current
 * view. When the animation completes, the canvas is removed, the popup is discarded, and the
 * subflowsheet is opened.
 */
namespace PfsCtrl
{
    using System;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Shapes;
    using pfslib;

    public partial class SubflowsheetBlock : Block
    {
        Preview m_ctrl;
        Canvas m_flowsheet;
        Storyboard m_storyboard;

        internal override void Preview()
        {
            // The popup is built once and then reused, so its content reflects the subflowsheet as
            // it was on the first preview, until a tab click takes that content out to animate it;
            // the next preview then builds a new one.
            pfslib.Flowsheet subflowsheet = m_container.GetSubflowsheet(PfsBlock.SubflowsheetName, true);
            if (subflowsheet == null) return;

            // The popup is created only here, and storyboard_Completed resets it to null.
            if (m_popup == null)
            {
                m_popup = new Popup();
                m_popup.MouseLeave += new MouseEventHandler(m_popup_MouseLeave);

                m_ctrl = new Preview();
                // The preview is 400 units wide, and RenderFlowsheet scales the flowsheet by 400
                // divided by the panel width to fit it.
                m_ctrl.Width = 400;
                m_ctrl.Height = 330;
                m_ctrl.Background = Brushes.White;
                m_ctrl.BorderBrush = Brushes.Black;
                m_ctrl.BorderThickness = new Thickness(2);

                // create a tab for subflowsheet preview
                Canvas panel = new Canvas();
                TabItem tab = m_ctrl.AddTab("Subflowsheet");
                tab.MouseDown += new MouseButtonEventHandler(tab_MouseDown);
                tab.Content = panel;

                // create a tab for unit spec
                m_ctrl.AddTab("Unit Spec");

                if (subflowsheet != null)
                {
                    // The subflowsheet is sized to the main panel, so that the rendered canvas
                    // lines up with it when it is later moved onto that panel.
                    subflowsheet.Resize((int)m_container.PfsPanel.ActualWidth, (int)m_container.PfsPanel.ActualHeight);
                    RenderFlowsheet(panel, subflowsheet);
                }

                m_popup.Child = m_ctrl;
                m_popup.Placement = PlacementMode.Mouse;
                m_popup.HorizontalOffset = -30;
                m_popup.VerticalOffset = -30;
            }

            m_popup.IsOpen = true;
        }

        void tab_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // in ms coordinate
            Point pntMs = e.GetPosition(m_container.PfsPanel);
            // in popup coordinate
            Point pntPopup = e.GetPosition(m_ctrl);

            // The canvas built by RenderFlowsheet is the first and only child of the tab's panel,
            // and it must be removed here before it can be added to the main panel.
            Canvas panel = ((TabItem)sender).Content as Canvas;
            // get the panel first
            m_flowsheet = panel.Children[0] as Canvas;
            panel.Children.Remove(m_flowsheet);
            m_popup.IsOpen = false;

            if (PfsBlock == null) return;

            string subname = PfsBlock.SubflowsheetName;
            if (subname != null)
            {
                // add a white background
                Rectangle bg = new Rectangle();
                bg.Width = m_container.PfsPanel.ActualWidth;
                bg.Height = m_container.PfsPanel.ActualHeight;
                bg.Fill = Brushes.White;
                m_flowsheet.Children.Insert(0, bg);

                // The mouse position in the main panel minus its position in the popup gives the
                // popup's top-left corner in main-panel coordinates.
                double dragX = pntMs.X - pntPopup.X;
                double dragY = pntMs.Y - pntPopup.Y;

                // zoomst is the same as global zoom out
                ScaleTransform ttzoom = (m_container.PfsRootPanel.RenderTransform as TransformGroup).Children[0] as ScaleTransform;
                TransformGroup tgp = m_flowsheet.RenderTransform as TransformGroup;
                ScaleTransform zoomst = tgp.Children[0] as ScaleTransform;

                // This divides the preview scale by the global zoom, so that the canvas still
                // looks the same size once it sits inside the zoomed panel. For example, a preview
                // scale of 0.4 under a global zoom of 0.5 gives 0.8.
                double zoomf = 1.0 / ttzoom.ScaleX;
                double zoomi = zoomst.ScaleX;
                zoomf *= zoomi;
                zoomst.ScaleX = zoomst.ScaleY = zoomf;

                ScrollViewer sv = m_container.Parent as ScrollViewer;

                // Children[1] is the TranslateTransform that RenderFlowsheet added after the
                // scale.
                TranslateTransform transi = tgp.Children[1] as TranslateTransform;
                transi.X = dragX;
                transi.Y = dragY;

                m_container.PfsPanel.Children.Add(m_flowsheet);

                // The shared storyboard resource is expected to hold X scale, Y scale, X translate
                // and Y translate animations, in that order.
                Storyboard res = m_container.Resources["SubflowsheetAnimation"] as Storyboard;
                DoubleAnimation xsanim = res.Children[0] as DoubleAnimation;
                DoubleAnimation ysanim = res.Children[1] as DoubleAnimation;
                DoubleAnimation xtanim = res.Children[2] as DoubleAnimation;
                DoubleAnimation ytanim = res.Children[3] as DoubleAnimation;

                Storyboard.SetTarget(xsanim, m_flowsheet);
                Storyboard.SetTarget(ysanim, m_flowsheet);
                Storyboard.SetTarget(xtanim, m_flowsheet);
                Storyboard.SetTarget(ytanim, m_flowsheet);

                xsanim.From = zoomf;
                // The target scale is the inverse of the global zoom, so on screen the canvas ends
                // at 1:1 with the flowsheet, for example 2 under a zoom of 0.5.
                xsanim.To = 1 / ttzoom.ScaleX;
                ysanim.From = zoomf;
                ysanim.To = 1 / ttzoom.ScaleX;
                xtanim.From = dragX;
                // The scroll offset is converted into panel coordinates so the canvas ends at the
                // visible top-left corner.
                xtanim.To = sv.HorizontalOffset / ttzoom.ScaleX;
                ytanim.From = dragY;
                ytanim.To = sv.VerticalOffset / ttzoom.ScaleX;

                m_storyboard = new Storyboard();
                m_storyboard.Completed += new EventHandler(storyboard_Completed);
                m_storyboard.Children.Add(xsanim);
                m_storyboard.Children.Add(ysanim);
                m_storyboard.Children.Add(xtanim);
                m_storyboard.Children.Add(ytanim);
                m_storyboard.Begin();
            }
        }

        void storyboard_Completed(object sender, EventArgs e)
        {
            m_container.PfsPanel.Children.Remove(m_flowsheet);
            // Clearing the popup makes the next Preview build a fresh one, because its tab panel
            // no longer holds the rendered canvas.
            m_popup = null;
            m_container.OpenSubflowsheet(PfsBlock.SubflowsheetName, true);
        }

        void m_popup_MouseLeave(object sender, MouseEventArgs e)
        {
            m_popup.IsOpen = false;
        }

        /// <summary>
        /// This opens the subflowsheet straight away after closing the popup, with no animation.
        /// </summary>
        void popup_MouseDown(object sender, MouseButtonEventArgs e)
        {
            m_popup.IsOpen = false;
            if (PfsBlock == null) return;

            string subname = PfsBlock.SubflowsheetName;
            if (subname != null)
            {
                m_container.OpenSubflowsheet(subname, true);
            }
        }

        void RenderFlowsheet(Canvas panel, pfslib.Flowsheet flowsheet)
        {
            bool dblayer = false;
            flowsheet.Draw0();

            // convert document to xaml
            MemoryStream ms = new MemoryStream();
            // The writer must be flushed and the stream rewound to 0 before XamlReader reads it,
            // or buffered XAML would be missing.
            StreamWriter writer = new StreamWriter(ms);
            flowsheet.GenXaml(writer, false, true, null, dblayer, false);
            writer.Flush();
            ms.Position = 0;

            Canvas root = System.Windows.Markup.XamlReader.Load(ms) as Canvas;

            TransformGroup group = new TransformGroup();
            // For example, a panel width of 1600 gives a scale of 0.25, so the full flowsheet fits
            // across the 400-wide preview.
            double scale = 400 / m_container.PfsPanel.Width;
            ScaleTransform sst = new ScaleTransform(scale, scale);
            // The scale must come first and the translate second, because tab_MouseDown reads them
            // back as Children[0] and Children[1].
            group.Children.Add(sst);
            TranslateTransform tst = new TranslateTransform(0, 0);
            group.Children.Add(tst);
            root.RenderTransform = group;

            // add it to panel (template)
            panel.Children.Add(root);

            // map pfsblock to PFS block
            MapPfsObjects(root);

            SetVisibility(flowsheet);
        }

        void MapPfsObjects(Canvas root)
        {
            // Bindings in the parsed canvas draw their values from the preview control's
            // "Attributes" resource.
            root.DataContext = m_ctrl.Resources["Attributes"];

            // Only direct children of the root are checked, and inside each Block only its direct
            // Icon children are registered.
            foreach (UIElement child in root.Children)
            {
                // PFS block, map its icon
                if (child is Block)
                {
                    Block pblk = child as Block;
                    foreach (UIElement elem in pblk.Children)
                    {
                        if (elem is Icon)
                        {
                            Icon icon = elem as Icon;
                            pblk.AddIcon(icon);
                            icon.Context = m_container.IconContext;
                        }
                    }
                }
            }
        }

        void SetVisibility(pfslib.Flowsheet flowsheet)
        {
            double scale = flowsheet.Env.Scale;
        }
    }
}
