/*
 * A block standing at the free end of a stream, kept on the diagram by the container and looked up
 * through it. EndType says which end it is, and the Stream property finds the stream by the
 * block's first inlet or outlet name. While Enabled, hovering enlarges and reddens it when the
 * container allows auto-connecting or picking up, and mouse presses register it as the connecting
 * terminal; UnHighlight undoes the hover. Its connectors are child Connector elements gathered on
 * load or added by the owner.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace PfsCtrl
{
    public class Terminal : Block
    {
        /// <summary>The stream end a terminal stands at: the index of the stream's port.</summary>
        public enum Type { Source = 0, Sink = 1 }
        List<Connector> m_connectors;
        #region General Constructors

        public Terminal()
        {
            m_connectors = new List<Connector>();
            this.Loaded += new RoutedEventHandler(Terminal_Loaded);
            Enabled = true;
        }

        public Terminal(PfsCtrl ctrl)
        {
            m_connectors = new List<Connector>();
            Container = ctrl;
            this.Loaded += new RoutedEventHandler(Terminal_Loaded);
            Enabled = true;
        }

        /// <summary>
        /// Connectors already added through AddConnector are not listed twice.
        /// </summary>
        void Terminal_Loaded(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < Children.Count; i++)
            {
                if (Children[i] is Connector)
                {
                    Connector connector = (Connector)Children[i];
                    if (!m_connectors.Contains(connector))
                        m_connectors.Add(connector);
                }

            }
        }
        #endregion

        #region Dynamic Properties
        public int EndType
        {
            get;
            set;
        }

        internal virtual Stream Stream
        {
            get
            {
                Pfsobj stream;
                pfslib.Block parent = PfsBlock;
                string streamname;
                // EndType 1 looks at inlet 0, the stream entering the terminal; any other value
                // looks at outlet 0.
                if (EndType == 1)
                    streamname = parent.InletStreamName(0);
                else
                    streamname = parent.OutletStreamName(0);

                stream = m_container.SearchObject(streamname, (int)Pfsobj.PfsType.Stream);
                return (Stream)stream;
            }
        }

        public bool Enabled
        {
            get;
            set;
        }
        #endregion

        public override void Delete(bool standalone)
        {
            // Terminals on a KBase flowsheet cannot be deleted, nor one that still holds its
            // stream's end: terminals go with their streams.
            if (m_container.CurrentFlowsheet.KBaseFlowsheet || PfsBlock.Inlets + PfsBlock.Outlets > 0)
                return;
            m_container.DeleteObject(this);
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            if (Enabled)
            {
                // Enter doubles the scale when connecting or picking up is possible. Leave halves
                // it only when enter doubled it, whatever the mode is by then.
                if (m_container.CanAutoConnect(EndType, false) || m_container.CanPickUp(this, true))
                {
                    m_bBrowsed = true;
                    m_sxform.ScaleX *= 2.0;
                    m_sxform.ScaleY *= 2.0;
                    Icon.SetColor("Red");
                }
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            if (Enabled)
            {
                // CanPickUp forgets the object it marked on enter.
                if (!m_container.CanAutoConnect(EndType, false))
                    m_container.CanPickUp(this, false);
                if (m_bBrowsed)
                {
                    UnHighlight();
                }
            }
        }

        /// <summary>
        /// Press passes false and release passes true to CanAutoConnect, so either one can make
        /// this the connecting terminal, depending on what the container allows.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            if (Enabled)
            {
                if (m_container.CanAutoConnect(EndType, false))
                    m_container.SetConnectingTerminal(this);
            }
        }

        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            if (Enabled)
            {
                if (m_container.CanAutoConnect(EndType, true))
                    m_container.SetConnectingTerminal(this);
            }
        }

        /// <summary>
        /// Undoes one hover highlight by halving the scale and restoring black, so each call must
        /// follow a doubling.
        /// </summary>
        internal override void UnHighlight()
        {
            m_bBrowsed = false;
            m_sxform.ScaleX /= 2.0;
            m_sxform.ScaleY /= 2.0;
            Icon.SetColor("Black");
        }

        internal override void OnDoubleClick()
        {
            Container.Reconnect(this, true);
        }

        /// <summary>
        /// Side 2 is treated as side 0. Side 0 returns the port whose icon name is "i1" and side 1
        /// the one named "o1"; any other side, or a missing port, gives null.
        /// </summary>
        public pfslib.Port GetPfsPort(int side)
        {
            if (side == 2)
                side = 0;
            foreach (pfslib.Port port in PfsBlock.Ports)
            {
                if (side == 0 && port.IconPortName == "i1")
                {
                    return port;
                }
                else if (side == 1 && port.IconPortName == "o1")
                {
                    return port;
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike Tee.FindConnector, this requires the connector's IOtype to equal side exactly.
        /// </summary>
        public Connector FindConnector(int side, string porttype)
        {
            foreach (Connector connector in m_connectors)
            {
                if (connector.PortType == porttype && connector.IOtype == side)
                    return connector;
            }
            return null;
        }

        public void ResetConnectors()
        {
            m_connectors = new List<Connector>();
        }
        
        public void AddConnector(Connector connector)
        {
            m_connectors.Add(connector);
        }

        /// <summary>
        /// Uses the same filter as a tee, but the mode is not stored, so a call made before loading
        /// finds only connectors added so far.
        /// </summary>
        public void ShowConnectors(int mode, string porttype)
        {
            if (m_connectors == null)
                return;

            foreach (Connector connector in m_connectors)
            {
                if (connector.PortType == porttype && !connector.Occupied)
                {
                    if (mode == 0 || connector.IOtype < 0 || mode == (connector.IOtype + 1))
                    {
                        connector.Owner = this;
                        connector.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        /// <summary>
        /// Hides every connector, including occupied ones and those of other port types.
        /// </summary>
        public void HideConnectors()
        {
            if (m_connectors == null)
                return;

            foreach (Connector connector in m_connectors)
            {
                connector.Visibility = Visibility.Collapsed;
            }
        }

    }
}
