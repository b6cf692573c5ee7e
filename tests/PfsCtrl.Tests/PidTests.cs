using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using pfslib;
using Xunit;

namespace PfsCtrl.Tests
{
    /// <summary>
    /// P&amp;ID flowsheets: the sample loads into piping segments, systems, inline
    /// components, signal lines, nozzles and loops and is drawn in valid XAML; the segment rules
    /// that editing rests on: inserting components, cutting, merging, terminals and owners.
    /// </summary>
    public class PidTests
    {
        private static Flowsheet LoadSample(List<string> events = null)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(FormatTests.Sample("pid-sample.xml"));
            // As PfsCtrl.OpenFile does it.
            Flowsheet flowsheet = new Flowsheet();
            if (events != null)
                flowsheet.FlowsheetEvent += (sender, e) => { if (e.Event.StartsWith("PID")) events.Add(e.Event); };
            flowsheet.Clear();
            flowsheet.LoadXml(doc.DocumentElement);
            return flowsheet;
        }

        private static PipingSegment Segment(Flowsheet flowsheet, string id)
        {
            return (PipingSegment)flowsheet.SearchBlock(id, 2);
        }

        private static string Xaml(Flowsheet flowsheet)
        {
            StringWriter writer = new StringWriter();
            flowsheet.GenXaml(writer, false, false, null, false, true);
            Assert.Empty(XamlCheck.Check(writer.ToString()));
            return writer.ToString();
        }

        private static string Children(XmlNode node)
        {
            List<string> names = new List<string>();
            foreach (XmlNode child in node.ChildNodes)
                names.Add(child.LocalName);
            return string.Join(" ", names);
        }

        [Fact]
        public void SampleLoadsIntoSegmentsAndComponentsAndIsDrawn()
        {
            List<string> events = new List<string>();
            Flowsheet f = LoadSample(events);
            Assert.Equal(new[] { "PIDOpened" }, events.ToArray());
            PipingSegment l1 = Segment(f, "L1");
            InlineComponent xv101 = (InlineComponent)f.SearchBlock("XV101", 1);
            PIDBlock v101 = (PIDBlock)f.SearchBlock("V101", 1);
            Assert.IsType<PipeConnectorSymbol>(l1.Source);
            Assert.Equal("N1", l1.Sink.GetID());
            Assert.Same(l1, xv101.Owner);
            Assert.Same(xv101, l1.GetLine(0).Sink);
            Assert.Same(xv101, l1.GetLine(1).Source);
            Assert.Equal("IN", l1.GetLine(0).m_pPort[1].Port.IconPortName);
            Assert.Same(l1.GetLine(0), ((PIDPort)l1.GetLine(0).m_pPort[0].Port).Line);
            Assert.Equal(new[] { "L2", "SIG1" }, v101._outlets.ToArray());
            Assert.Equal("L3", ((PIDBlock)f.SearchBlock("OUT1", 1)).InletStreams[0].Name);
            Assert.Equal(1, l1.m_nTerminal);
            Assert.Contains("L-101", l1.ToolTipText());

            f.Resize(1000, 600);
            f.Draw0();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Xaml(f));
            XmlNamespaceManager ns = XamlTests.Names(doc);
            XmlElement seg = (XmlElement)doc.SelectSingleNode("/w:Canvas/yy:PipingSystem[@ID='Feed']/yy:PipingSegment[@ID='L1']", ns);
            Assert.Equal("CenterLine CenterLine InlineComponent Terminator Label Connection Connection", Children(seg));
            Assert.Equal("L1.2", ((XmlElement)seg.ChildNodes[1]).GetAttribute("ID"));
            Assert.Equal("Polyline", seg.ChildNodes[0].ChildNodes[1].LocalName);
            Assert.NotNull(doc.SelectSingleNode("/w:Canvas/yy:PipingSystem[@ID='Product']/yy:PipingSegment[@ID='L3']/yy:InlineComponent[@ID='XV102']", ns));
            Assert.NotNull(doc.SelectSingleNode("/w:Canvas/yy:SignalLine[@ID='SIG1']/yy:CenterLine[@ID='SIG1.1']", ns));
            Assert.NotNull(doc.SelectSingleNode("/w:Canvas/yy:PIDBlock[@ID='V101']/yy:Nozzle[@ID='N1']/yy:Icon", ns));
            // Only the vessel and the pump stand alone; the loop comes last, after its members.
            Assert.Equal("Canvas.Resources SignalLine PIDBlock PIDBlock PipingSystem PipingSystem InstrumentLoop", Children(doc.DocumentElement));
            Assert.Equal(3, doc.SelectNodes("/w:Canvas/yy:InstrumentLoop[@ID='LC101']/yy:Association", ns).Count);

            // A line ends at the port it joins: the valve's inlet.
            string[] points = ((XmlElement)seg.ChildNodes[0]).GetAttribute("Points").Split(' ');
            Port inlet = xv101.SearchPort("IN");
            Assert.Equal(inlet.IX + "," + inlet.IY, points[points.Length - 1]);

            // What src's PipingSegment.Update and the connection dialog's cursor parse.
            StringWriter alone = new StringWriter();
            l1.GenXaml2(f.Env, alone, 2, false, false, true);
            Assert.Empty(XamlCheck.Check(alone.ToString()));
            Assert.Empty(XamlCheck.Check("<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" + v101.Icon.GenIconXaml(100, 100) + "</Canvas>"));

            // Opening another file clears the flowsheet, which closes the P&ID.
            f.Clear();
            Assert.Equal(new[] { "PIDOpened", "PIDClosed" }, events.ToArray());
        }

        [Fact]
        public void InlineComponentGoesOnTheNearestLineAndComesOffAgain()
        {
            Flowsheet f = LoadSample();
            f.Draw0();
            PipingSegment l1 = Segment(f, "L1");
            // Near the second line of L1 (270,200 to 410,230), as PfsCtrl's insert mode places it.
            InlineComponent valve = (InlineComponent)f.AddBlock(340, 215, "VALVE.BLOCK", null, 0, "XV103", float.NaN, float.NaN);
            Assert.Null(l1.InsertInlineComponent(valve, true, false));
            Assert.Same(l1, valve.Owner);
            CenterLine middle = (CenterLine)f.SearchBlock("L1.2", 2);
            Assert.Equal(("XV101", "XV103"), (middle.Source.GetID(), middle.Sink.GetID()));
            Assert.Equal(("IN", "OUT"), (middle.m_pPort[1].Port.IconPortName, l1.GetLine(1).m_pPort[0].Port.IconPortName));
            Assert.Equal(("XV103", "N1"), (l1.GetLine(1).Source.GetID(), l1.GetLine(1).Sink.GetID()));
            Assert.Equal("L1.3", l1.GetLine(1).GetID());

            // Deleting it joins the lines on either side again.
            f.PID.DeleteObject(valve);
            Assert.Null(valve.Owner);
            Assert.Null(f.SearchBlock("XV103", 1));
            Assert.Null(f.SearchBlock("L1.3", 2));
            Assert.Equal(("XV101", "N1"), (middle.Source.GetID(), middle.Sink.GetID()));
            Assert.False(valve.SearchPort("IN").Connected || valve.SearchPort("OUT").Connected);
            Xaml(f);
        }

        [Fact]
        public void TerminatorCutsASegmentAndMergeJoinsItAgain()
        {
            Flowsheet f = LoadSample();
            f.Draw0();
            PipingSegment l1 = Segment(f, "L1");
            // A feed terminator on L1's second line, as Disconnect puts one when it keeps the old
            // segment: the part after it is a new segment, and the part left gets its own product
            // terminator at the cut.
            InlineComponent feed = (InlineComponent)f.AddBlock(340, 215, "Terminator.Feed", null, 0, "T1", float.NaN, float.NaN);
            PipingSegment tail = l1.InsertInlineComponent(feed, true, false);
            Assert.Same(tail, f.SearchBlock(tail.Name, 2));
            Assert.Equal(("T1", "N1", "T1"), (tail.Source.GetID(), tail.Sink.GetID(), l1.Sink.GetID()));
            Assert.Same(tail, feed.Owner);
            Assert.Equal(new[] { tail.Name }, feed._outlets.ToArray());
            InlineComponent product = (InlineComponent)f.AddBlock(340, 205, "Terminator.Prod", null, 0, "T2", float.NaN, float.NaN);
            l1.AddTerminal(1, product);
            Assert.Equal(("T2", 3), (l1.Sink.GetID(), l1.m_nTerminal));
            Assert.Same(l1, product.Owner);
            Assert.Empty(feed._inlets);
            Assert.Equal("F", l1.GetLine(1).m_pPort[1].Port.IconPortName);
            Xaml(f);

            // Dropping the tail's feed terminator on L1's product terminator merges the two; the
            // control then deletes the emptied segment and both terminators.
            l1.MergeSegment(f, tail, 0);
            f.DeleteObject(tail);
            f.DeleteObject(feed);
            f.DeleteObject(product);
            Assert.Equal(("IN1", "N1", 1), (l1.Source.GetID(), l1.Sink.GetID(), l1.m_nTerminal));
            Assert.Equal(("XV101", "N1"), (l1.GetLine(1).Source.GetID(), l1.GetLine(1).Sink.GetID()));
            Assert.Null(f.SearchBlock(tail.Name, 2));
            Assert.Equal(new[] { "L1" }, ((PIDBlock)f.SearchBlock("N1", 1))._inlets.ToArray());
            // The merge and the deletions are one history entry.
            List<string> changed = new List<string>();
            f.Undo(ref changed);
            Assert.Equal(("T2", tail), (l1.Sink.GetID(), f.SearchBlock(tail.Name, 2)));
            f.Redo(ref changed);
            Assert.Null(f.SearchBlock(tail.Name, 2));

            // A product terminator without renaming: the new part before it takes the name, the
            // part left after it gets a new one.
            InlineComponent cut = (InlineComponent)f.AddBlock(180, 200, "Terminator.Prod", null, 0, "T3", float.NaN, float.NaN);
            PipingSegment head = l1.InsertInlineComponent(cut, false, false);
            Assert.Equal(("L1", "IN1", "T3"), (head.Name, head.Source.GetID(), head.Sink.GetID()));
            Assert.NotEqual("L1", l1.Name);
            Assert.Equal(("T3", "N1", l1.Name + ".1"), (l1.Source.GetID(), l1.Sink.GetID(), l1.GetLine(0).GetID()));
            Assert.Same(l1, ((InlineComponent)f.SearchBlock("XV101", 1)).Owner);
        }

        [Fact]
        public void TerminatorDroppedOnALineJoinsItsLineToATee()
        {
            // As PfsCtrl.MouseLeftUp.cs does it when OUT1 is dropped on L1's second line: a tee goes on
            // the line, L3's end joins its free port and the terminator is deleted.
            Flowsheet f = LoadSample();
            f.Draw0();
            PipingSegment l1 = Segment(f, "L1"), l3 = Segment(f, "L3");
            Block out1 = f.SearchBlock("OUT1", 1);
            InlineComponent tee = (InlineComponent)f.AddBlock(340, 215, "Tee.Dot", null, 0, null, float.NaN, float.NaN);
            Assert.Null(l1.InsertInlineComponent(tee, true, false));
            tee.ConnectToNearestPort(1, l3, out1);
            f.DeleteObject(out1);
            Assert.Equal(("BRANCH", tee, tee), (l3.m_pPort[1].Port.IconPortName, l3.GetLine(1).Sink, l3.Sink));
            Assert.Same(l3.GetLine(1).m_pPort[1], l3.m_pPort[1]);
            Assert.Equal(new[] { "L3" }, tee._inlets.ToArray());
            Xaml(f);
        }

        [Fact]
        public void SegmentEndJoinsABlockAtANewPort()
        {
            // As PIDBlock.ConnectStream does it when OUT1 is dropped on the vessel: the dialog gives
            // the new port 0.3 right of the vessel's place and 0.1 above it.
            Flowsheet f = LoadSample();
            f.Draw0();
            PipingSegment l3 = Segment(f, "L3");
            PIDBlock vessel = (PIDBlock)f.SearchBlock("V101", 1);
            double x, y;
            vessel.GetPosition(out x, out y);
            vessel.SetConnection(1, l3);
            PIDPort port = vessel.AddPort(x + 0.3, y - 0.1, l3.GetLine(1), 1, 'r');
            Assert.Equal(0, port.Side);
            Assert.Same(l3.GetLine(1), port.Line);
            Assert.Same(vessel, l3.GetLine(1).Sink);
            // L1 comes in through the vessel's nozzle.
            Assert.Equal(new[] { "L1", "L3" }, vessel._inlets.ToArray());
            Assert.Empty(((PIDBlock)f.SearchBlock("OUT1", 1))._inlets);
            int ix, iy;
            port.GetLocation(f.Env, out ix, out iy);
            Assert.Equal((480, 240), (ix, iy));
            double dx, dy;
            Assert.Equal('r', port.ConvForCursorPort(out dx, out dy));
            Assert.Equal((30.0, -10.0), (Math.Round(dx, 3), Math.Round(dy, 3)));
            // ConnectStream's MoveConnection leaves the line's end at the new port.
            l3.MoveConnection(f, 1, 0.3, -0.1, 'r', false);
            Xaml(f);
            l3.GetLine(1).GetEndLocation(f.Env, 1, out ix, out iy);
            Assert.Equal((480, 240), (ix, iy));

            // Reconnecting the vessel's inlet joint with no port frees it.
            vessel.Reconnect(0, l3, null);
            Assert.False(port.Connected);

            // Moving the vessel takes its nozzle along, and the line to the nozzle is routed again.
            vessel.m_bx[0] += 1;
            vessel.CalcField(f.Env);
            Assert.InRange(f.SearchBlock("N1", 1).m_bx[0], 5.149, 5.151);
            Assert.True(Segment(f, "L1").GetLine(1).m_bUnplaced);
        }

        [Fact]
        public void SegmentChangesSystemAndIsDeletedAndRestored()
        {
            Flowsheet f = LoadSample();
            f.Draw0();
            PipingSegment l1 = Segment(f, "L1");
            l1.ChangeOwner("Product");
            Assert.Contains("<yy:PipingSegment ID=\"L1\">", Xaml(f).Split("<yy:PipingSystem ID=\"Product\">")[1]);

            // Deleting takes its lines and the components it draws; restoring puts them back.
            f.DeleteObject(l1);
            Assert.Null(f.SearchBlock("L1.1", 2));
            Assert.Null(f.SearchBlock("XV101", 1));
            Assert.Null(f.SearchBlock("IN1", 1));
            Assert.False(f.SearchBlock("N1", 1).Ports[0].Connected);
            Assert.DoesNotContain("\"L1\"", Xaml(f));
            f.PID.RestoreObject(l1);
            Assert.Same(l1.GetLine(1), f.SearchBlock("L1.2", 2));
            Assert.True(f.SearchBlock("N1", 1).Ports[0].Connected);
            Assert.Contains("<yy:Terminator ID=\"IN1\"", Xaml(f));
        }

        [Fact]
        public void DeletingABlockTakesItsNozzlesAlong()
        {
            // As Block.Delete does it once the lines to the vessel and to its nozzle are cut.
            Flowsheet f = LoadSample();
            f.Draw0();
            f.DeleteObject(f.SearchBlock("V101", 1));
            Assert.Null(f.SearchBlock("N1", 1));
            Assert.DoesNotContain(Segment(f, "L1").m_pPort[1], Segment(f, "L1").m_pPort[1].Port.m_connections);
        }

        [Theory]
        [InlineData("<Stream name=\"L\" model=\"Process\" system=\"S\"><SourceBlock name=\"V\" port=\"N3\"/><Inline name=\"X\"/><SinkBlock name=\"P\"/></Stream>")]
        [InlineData("<Stream name=\"L\" model=\"Process\" system=\"S\"><SourceBlock name=\"V\" port=\"N9\"/><SinkBlock name=\"P\"/></Stream>")]
        [InlineData("<InstrumentLoop name=\"LC\" members=\"V X\"/>")]
        public void LoaderRejectsMissingComponentsPortsAndLoopMembers(string body)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Flowsheet xmlns=\"http://localhost/pfs\"><Block name=\"V\" icon=\"VESSEL.BLOCK\"><Location x=\"0\" y=\"0\"/></Block>" +
                "<Block name=\"P\" icon=\"PIDPUMP.BLOCK\"><Location x=\"200\" y=\"0\"/></Block>" + body + "</Flowsheet>");
            Assert.Throws<XmlException>(() => new Flowsheet().LoadXml(doc.DocumentElement));
        }
    }
}
