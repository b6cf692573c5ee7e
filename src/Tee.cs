/*
 * A diagram block for a tee junction whose connectors are child Connector elements, gathered when
 * the tee is loaded. ShowConnectors records the requested mode and port type, so a call made
 * before loading is replayed by the Loaded handler; HideConnectors clears that record with -1.
 * Deleting a tee removes it from an enclosing pipeline group, detaches the streams on its ports
 * and then asks the container to delete it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using pfslib;

namespace PfsCtrl
{
    public class Tee : Block
    {
        List<Connector>  m_connectors;
        string m_connectorType;
        int m_connectorMode = -1;

        public Tee()
        {
            m_connectors = new List<Connector>();
            this.Loaded += new RoutedEventHandler(Tee_Loaded);
        }

        void Tee_Loaded(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < Children.Count; i++)
            {
                if (Children[i] is Connector)
                    m_connectors.Add((Connector)Children[i]);
            }
            if (m_connectorMode >= 0)
            {
                ShowConnectors(m_connectorMode, m_connectorType);
            }
        }

        /// <summary>
        /// A connector matches when its port type equals porttype and its ID shares the IN or OUT
        /// prefix of name. The first match wins, and null is returned when none matches.
        /// </summary>
        public Connector FindConnector(string name, string porttype)
        {
            foreach (Connector connector in m_connectors)
            {
                if (connector.PortType == porttype)
                {
                    if ((name.StartsWith("IN") && connector.ID.StartsWith("IN"))
                         || (name.StartsWith("OUT") && connector.ID.StartsWith("OUT")))
                        return connector;
                }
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


        public void ShowConnectors(int mode, string porttype)
        {
            m_connectorMode = mode;
            m_connectorType = porttype;
            if (m_connectors == null)
                return;

            foreach (Connector connector in m_connectors)
            {
                if (connector.PortType == porttype && !connector.Occupied)
                {
                    // Mode 0 shows every free connector of the type, as does a connector with a
                    // negative IOtype. Otherwise the mode must be IOtype + 1, so mode 1 shows
                    // IOtype 0 connectors and mode 2 shows IOtype 1.
                    if (mode == 0 || connector.IOtype < 0 || mode == (connector.IOtype + 1))
                    {
                        connector.Owner = this;
                        connector.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        public void HideConnectors()
        {
            m_connectorMode = -1;
            if (m_connectors == null)
                return;

            foreach (Connector connector in m_connectors)
            {
                connector.Visibility = Visibility.Collapsed;
            }
        }

        public override void Delete(bool standalone)
        {
            if (Parent is Group && ((Group)Parent).type == "Pipeline")
            {
                PfsBlock.Pipeline.DeleteMember(PfsBlock, false);
            }

            foreach (pfslib.Port port in PfsBlock.Ports)
            {
                int n = port.m_connections.Count;
                // Ports whose icon name ends in "1" are left connected. On the other ports,
                // connections are walked from last to first, which keeps the remaining indices
                // valid if a disconnect removes an entry from the list.
                if (n > 0 && !port.IconPortName.EndsWith("1"))
                {
                    for (int i = n - 1; i >= 0; i--)
                    {
                        string name = port.m_connections[i].Stream.GetID();
                        Stream stmstream = (Stream)m_container.SearchObject(name, (int)Pfsobj.PfsType.Stream);

                        // The stream end to cut is opposite to the port's direction: IOtype 0
                        // gives side 1 and IOtype 1 gives side 0. A port with IOtype -1 asks its
                        // connected stream which side it sits on.
                        int side = 1 - port.IOtype;
                        if (port.IOtype == -1)
                            side = port.ConnectedStream.GetPortSide(port);

                        m_container.Disconnect(stmstream, side, true);
                        stmstream.PfsStream.UpdateKBaseXml(null);
                    }
                 }
             }    
            m_container.DeleteObject(this);
        }

    
        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            // The red fill marks the tee while hovering, but it is skipped while a terminal is
            // being dragged.
            if (m_container.DraggingTerminal == null)
                if (Children[0] is Rectangle)
                    ((Rectangle)(Children[0])).Fill = Brushes.Red;
            
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            if (m_container.DraggingTerminal == null)
                if (Children[0] is Rectangle)
                    ((Rectangle)(Children[0])).Fill = Brushes.Transparent;
            
            base.OnMouseLeave(e);
        }
    }
}
