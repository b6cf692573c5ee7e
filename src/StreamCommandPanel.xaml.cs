/*
 * A pop-up panel of commands that act on one stream of the flowsheet owned by the PfsCtrl
 * container. The owner sets SelectedStream, which also decides which buttons show, and
 * SetPosition, whose point Reroute and Align use to pick the segment under the click. Each editing
 * command records its steps in the flowsheet history before calling the container to change the
 * diagram. Steps that also touch a tee are wrapped in a group-begin and group-end pair so they
 * form one history group. Every command except Copy ends by hiding the panel through the
 * container.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using pfslib;
using pfsicon;

namespace PfsCtrl
{
    /// <summary>
    /// Interaction logic for StreamCommandPanel.xaml
    /// </summary>
    public partial class StreamCommandPanel : UserControl
    {
        /// <summary>
        /// The owning control: all diagram changes, object lookups and hiding of the panel go
        /// through it.
        /// </summary>
        PfsCtrl     m_container;
        Stream      m_selectedstream;

        /// <summary>
        /// Point passed to SetPosition, read only by Reroute and Align.
        /// </summary>
        double      m_px;
        double      m_py;

        public StreamCommandPanel(PfsCtrl parent)
        {
            m_container = parent;
            this.InitializeComponent();
            this.Loaded += new System.Windows.RoutedEventHandler(StreamCommandPanel_Loaded);
            this.MouseLeftButtonDown += new MouseButtonEventHandler(StreamCommandPanel_MouseLeftButtonDown);
        }

        void StreamCommandPanel_Loaded(object sender, RoutedEventArgs e)
        {

        }

        void StreamCommandPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        public Stream SelectedStream
        {
            get { return m_selectedstream; }
            // Setting a stream hides Delete for a CenterLine and shows it for any other, so a
            // panel reused for another stream offers Delete again. The setter assumes a non-null
            // value with a non-null PfsStream.
            set {
                m_selectedstream = value;
                DeleteButton.Visibility = (m_selectedstream is CenterLine) ? Visibility.Hidden : Visibility.Visible;
                if (m_selectedstream.PfsStream is Edge)
                {
                    Edge edge = (Edge)m_selectedstream.PfsStream;
                    // Group is offered only for an Edge that belongs to a pipeline and is not part
                    // of a loop; other stream kinds never show it.
                    GroupButton.Visibility = (edge.Loop == null && edge.Pipeline != null) ? Visibility.Visible : Visibility.Hidden;
                }
                else
                {
                    GroupButton.Visibility = Visibility.Hidden;
                }

            }
        }

        public void SetPosition(double x, double y)
        {
            m_px = x;
            m_py = y;
        }

        /// <summary>
        /// A CenterLine is only recorded and cut loose at its source end. Any other stream is
        /// detached from its sink, and a new default stream is attached to the same sink port, with
        /// a history entry for each of the two streams.
        /// </summary>
        void Split(object sender, RoutedEventArgs e)
        {
            if (SelectedStream is CenterLine)
            {
                m_container.Flowsheet.AddToHistory(HistoryCode.Manipulation, HistorySubcode.DeleteStream, SelectedStream.PfsStream, null, false);
                m_container.Disconnect(SelectedStream, 0, false);
            }
            else
            {
                m_container.Flowsheet.AddToHistory(HistoryCode.Manipulation, HistorySubcode.DeleteStream, SelectedStream.PfsStream, null, false);

                // The sink port and its block are read before side 1 is disconnected, because the
                // new default stream is attached to them afterwards.
                pfslib.Port port = SelectedStream.PfsStream.m_pPort[1].Port;
                Block sinkblock = (Block)m_container.SearchObject(port.Block.GetID(), (int)Pfsobj.PfsType.Block);
                m_container.Disconnect(SelectedStream, 1, true);
                Stream stream = m_container.AddDefaultStream(sinkblock, port, null, SelectedStream);
                SelectedStream.Update();

                m_container.Flowsheet.AddToHistory(HistoryCode.Manipulation, HistorySubcode.DeleteStream, stream.PfsStream, null, true);
            }

            Close();
        }

        private void DisconnectSource(object sender, RoutedEventArgs e)
        {
            int source = 0;
            Disconnect(source);
        }

        private void DisconnectSink(object sender, RoutedEventArgs e)
        {
            int target = 1;
            Disconnect(target);
        }

        /// <summary>
        /// side is the stream's port index: 0 for the source and 1 for the sink. When that end
        /// meets a tee, the work is redirected to the stream named by IsTeeConnected, if any, and
        /// the history entries are grouped under the label "Disconnect".
        /// </summary>
        private void Disconnect(int side)
        {
            bool bhasTee = false;
            Stream teestream = SelectedStream;
            if (!(SelectedStream is CenterLine))
            {
                if (SelectedStream.PfsStream is Edge)
                {
                    Edge stream = (Edge)SelectedStream.PfsStream;
                    string teeid = "";
                    bhasTee = stream.IsTeeConnected(side, out teeid);
                    // An empty tee id keeps the selected stream as the one to disconnect, even
                    // when a tee was found.
                    if (!string.IsNullOrEmpty(teeid))
                    {
                        teestream = (Stream)m_container.SearchObject(teeid, (int)Pfsobj.PfsType.Stream);
                    }
                }
                else
                {
                    bhasTee = SelectedStream.PfsStream.m_pPort[side].Port.Block is pfslib.Tee;
                }

                if (bhasTee)
                    m_container.Flowsheet.AddToHistory(HistoryCode.Group, HistorySubcode.GroupBegin, null, "Disconnect", false);
            }
            // A CenterLine skips the tee check but is still recorded and disconnected.
            m_container.Flowsheet.AddToHistory(HistoryCode.Manipulation, HistorySubcode.Disconnect, teestream.PfsStream.m_pPort[side], null, false);
            m_container.Disconnect(teestream, side, true);

            if (bhasTee)
                m_container.Flowsheet.AddToHistory(HistoryCode.Group, HistorySubcode.GroupEnd, null, null, false);
            Close();
        }

        private void Open(object sender, RoutedEventArgs e)
        {
            // Opening is left to the container's listeners: the stream's object path goes out with
            // an "OpenStream" event.
            m_container.FireEvent("OpenStream", SelectedStream.PfsStream.ObjectPath);
            Close();
        }

        /// <summary>
        /// The panel is hidden first. Each end is checked for a tee in turn, source and then sink,
        /// and a tee end is disconnected on its own before the stream itself is deleted. The group
        /// is opened at most once: it is labelled with the stream ID when the source end opens it
        /// and plain "Delete" when only the sink end does. It is closed only if it was opened.
        /// </summary>
        private void Delete(object sender, RoutedEventArgs e)
        {
            Close();
            bool bhasTee = false;
            bool bGrouped = false;
            Stream teestream = SelectedStream;
            if (!(SelectedStream is CenterLine))
            {
                if (SelectedStream.PfsStream is Edge)
                {
                    Edge stream = (Edge)SelectedStream.PfsStream;
                    string teeid = "";
                    bhasTee = stream.IsTeeConnected(0, out teeid);
                    if (!string.IsNullOrEmpty(teeid))
                    {
                        teestream = (Stream)m_container.SearchObject(teeid, (int)Pfsobj.PfsType.Stream);
                    }
                }
                else
                {
                    bhasTee = SelectedStream.PfsStream.m_pPort[0].Port.Block is pfslib.Tee;
                }

                if (bhasTee)
                {
                    if (!bGrouped)
                    {
                        bGrouped = true;
                        m_container.Flowsheet.AddToHistory(HistoryCode.Group, HistorySubcode.GroupBegin, null, "Delete " + SelectedStream.ID, false);
                    }
                    m_container.Flowsheet.AddToHistory(HistoryCode.Manipulation, HistorySubcode.Disconnect, teestream.PfsStream.m_pPort[0], null, false);
                    m_container.Disconnect(teestream, 0, true);
                }

                if (SelectedStream.PfsStream is Edge)
                {
                    Edge stream = (Edge)SelectedStream.PfsStream;
                    string teeid = "";
                    bhasTee = stream.IsTeeConnected(1, out teeid);
                    if (!string.IsNullOrEmpty(teeid))
                    {
                        teestream = (Stream)m_container.SearchObject(teeid, (int)Pfsobj.PfsType.Stream);
                    }
                }
                else
                {
                    bhasTee = SelectedStream.PfsStream.m_pPort[1].Port.Block is pfslib.Tee;
                }

                if (bhasTee)
                {
                    if (!bGrouped)
                    {
                        bGrouped = true;
                        m_container.Flowsheet.AddToHistory(HistoryCode.Group, HistorySubcode.GroupBegin, null, "Delete", false);
                    }

                    m_container.Flowsheet.AddToHistory(HistoryCode.Manipulation, HistorySubcode.Disconnect, teestream.PfsStream.m_pPort[1], null, false);
                    m_container.Disconnect(teestream, 1, true);
                }

            }

            // The base stream is read before Delete removes the selected stream; afterwards its
            // handles are fetched again with GetHandles(false).
            pfslib.Stream pfsBaseStream = SelectedStream.PfsStream.m_baseStream;
            SelectedStream.Delete(true);
            if (pfsBaseStream != null)
            {
                Stream baseStream = (Stream)m_container.SearchObject(pfsBaseStream.GetID(), 2);
                baseStream.GetHandles(false);
            }
            if (bGrouped)
                m_container.Flowsheet.AddToHistory(HistoryCode.Group, HistorySubcode.GroupEnd, null, null, false);
        }
        private void Copy(object sender, RoutedEventArgs e)
        {
            SelectedStream.Copy();
        }

        private void Group(object sender, RoutedEventArgs e)
        {
            // The panel is hidden before ManageGroup runs for the selected stream.
            this.Close();
            m_container.ManageGroup(SelectedStream, null);
        }
        private void Reroute(object sender, RoutedEventArgs e)
        {
            Close();
            // LocateStream looks for a stream at the stored point. When it finds none, the whole
            // selected stream is used.
            Stream e0 = SelectedStream.LocateStream(m_px, m_py);
            if (e0 == null) e0 = SelectedStream;
            e0.Reroute(m_container.Flowsheet, true);
        }

        private void Align(object sender, RoutedEventArgs e)
        {
            Close();
            Stream e0 = SelectedStream.LocateStream(m_px, m_py);
            if (e0 == null) e0 = SelectedStream;
            e0.Align(m_container.Flowsheet);
        }

        private void Close()
        {
            m_container.HideStreamCommandPanel();
       }

    }
}
