/*
 * Tests the pfslib flowsheet model built from the sample XML. They cover loading blocks, streams,
 * terminals and groups, writing them with GenXml and reloading them, the world/device transforms
 * and zoom, subflowsheet lookup, section views with section boxes, drawing and regeneration, and
 * loader failures. LoadSample is the shared starting point: it parses the sample found by
 * FormatTests.Sample, clears a new Flowsheet and calls LoadXml. Load wraps a fragment in a
 * namespaced Flowsheet root, so loader errors come straight out of LoadXml. Tests that check
 * routes, visibility or XAML call Draw0 first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using pfslib;
using Stream = pfslib.Stream;
using Xunit;

namespace PfsCtrl.Tests
{
    /// <summary>
    /// pfslib's model: the sample flowsheet as OpenFile loads it, its XML read back, the coordinate
    /// transforms, zoom, subflowsheets, sections and the loader's error paths.
    /// </summary>
    public class FlowsheetTests
    {
        /// <summary>
        /// Default namespace of the root element built by Load and by the round-trip test, and the
        /// namespace GenXml is given for the elements it writes.
        /// </summary>
        private const string Ns = "http://localhost/pfs";

        /// <summary>
        /// Each call parses the file again, so no two tests share a Flowsheet instance.
        /// </summary>
        internal static Flowsheet LoadSample()
        {
            XmlDocument doc = new XmlDocument();
            // Sample walks up from the test binary's folder to the example folder that holds the
            // file.
            doc.Load(FormatTests.Sample("sample.xml"));
            // As PfsCtrl.OpenFile does it.
            Flowsheet flowsheet = new Flowsheet();
            flowsheet.Clear();
            flowsheet.LoadXml(doc.DocumentElement);
            return flowsheet;
        }

        /// <summary>
        /// Unlike LoadSample, this does not call Clear. Any exception from LoadXml propagates to
        /// the caller, which LoaderErrorPaths relies on.
        /// </summary>
        private static Flowsheet Load(string body)
        {
            XmlDocument doc = new XmlDocument();
            // The body is joined in unescaped, so a malformed fragment makes doc.LoadXml throw
            // before the flowsheet loader runs.
            doc.LoadXml("<Flowsheet xmlns=\"" + Ns + "\">" + body + "</Flowsheet>");
            Flowsheet flowsheet = new Flowsheet();
            flowsheet.LoadXml(doc.DocumentElement);
            return flowsheet;
        }

        private static Stream StreamOf(Flowsheet flowsheet, string id)
        {
            // A null search result passes the cast as null; a found object that is not a Stream
            // throws InvalidCastException.
            return (Stream)flowsheet.SearchBlock(id, 2);
        }

        [Fact]
        public void SampleLoadsBlocksStreamsAndConnections()
        {
            Flowsheet f = LoadSample();
            Block m1 = f.SearchBlock("M1", 1), h1 = f.SearchBlock("H1", 1);
            Assert.Equal("MIXER", m1.m_ModelName);
            Assert.Equal(3, m1.Ports.Length);
            Stream s3 = StreamOf(f, "S3");
            Assert.Same(m1, s3.m_pPort[0].Port.Block);
            Assert.Equal("P", s3.m_pPort[0].Port.IconPortName);
            Assert.Same(h1, s3.m_pPort[1].Port.Block);
            Assert.Equal("F", s3.m_pPort[1].Port.IconPortName);
            // M1 has three ports in all: two inlets and one outlet.
            Assert.Equal(new[] { 2, 1 }, new[] { m1.Inlets, m1.Outlets });
            // H1's stream names come from its connections: S3 enters at inlet 0 and S4 leaves at
            // outlet 0.
            Assert.Equal("S3", h1.InletStreamName(0));
            Assert.Equal("S4", h1.OutletStreamName(0));

            // Open ends become terminal blocks named as the stream says.
            Stream s1 = StreamOf(f, "S1"), s5 = StreamOf(f, "S5");
            Block feed = f.SearchBlock("S1f", 1), product = f.SearchBlock("S5p", 1);
            // Each stream and its generated terminal block carry the same m_nTerminal: 1 for the
            // S1/S1f pair and 2 for the S5/S5p pair.
            Assert.Equal(new[] { 1, 1, 2, 2 }, new[] { s1.m_nTerminal, feed.m_nTerminal, s5.m_nTerminal, product.m_nTerminal });
            Assert.Same(feed, s1.m_pPort[0].Port.Block);
            Assert.Equal(1, s1.m_pPort[0].Port.IOtype);
            Assert.Same(product, s5.m_pPort[1].Port.Block);
            // IsConnected(0) is 0 for S1's source side, even though a terminal block is attached
            // there.
            Assert.Equal(0, s1.IsConnected(0));

            GroupObj p1 = (GroupObj)f.SearchObject("P1", 8);
            Assert.Equal("Main line", p1.Description);
            // Members keep their order, M1, H1 and then S3, so a stream is held in the list as a
            // Block.
            Assert.Equal(new Block[] { m1, h1, s3 }, p1.Members.ToArray());
            Assert.Same(p1, m1.Pipeline);
            Assert.Equal("Heated feed", StreamOf(f, "S4").Texts[0].Content);
            Assert.Equal(2, f.SectionsCount);
        }

        [Fact]
        public void GenXmlThenLoadXmlGivesTheSameModel()
        {
            Flowsheet f = LoadSample();
            // Routes and positions must exist on the source flowsheet before its objects are
            // written.
            f.Draw0();
            XmlDocument doc = new XmlDocument();
            // The pipeline group P1 is written by hand as an empty element before the block and
            // stream elements are appended.
            doc.LoadXml("<Flowsheet xmlns=\"" + Ns + "\"><Group type=\"Pipeline\" name=\"P1\"/></Flowsheet>");
            // A file is written in the default view, the one a cleared flowsheet reads it in.
            Pfsenv env = new Pfsenv();
            // The terminal blocks S1f, S2f, S5p and S6p are not written out; the reload recreates
            // them from the stream ends, and the loop below checks them as well.
            string[] blocks = { "M1", "H1", "V1", "R1" }, streams = { "S1", "S2", "S3", "S4", "S5", "S6" };
            foreach (string id in blocks)
                doc.DocumentElement.AppendChild(f.SearchBlock(id, 1).GenXml(doc, Ns, env, false));
            foreach (string id in streams)
                doc.DocumentElement.AppendChild(StreamOf(f, id).GenXml(doc, Ns, env, false));
            Flowsheet g = new Flowsheet();
            g.LoadXml(doc.DocumentElement);
            g.Draw0();

            foreach (string id in new[] { "M1", "H1", "V1", "R1", "S1f", "S2f", "S5p", "S6p" })
            {
                Block a = f.SearchBlock(id, 1), b = g.SearchBlock(id, 1);
                Assert.Equal(a.m_ModelName, b.m_ModelName);
                Assert.Equal(a.m_nTerminal, b.m_nTerminal);
                // Positions need only agree within 0.011 world units and route nodes within one
                // device unit, so small differences between the written and reloaded values pass.
                Assert.InRange(b.m_bx[0] - a.m_bx[0], -0.011, 0.011);
                Assert.InRange(b.m_by[0] - a.m_by[0], -0.011, 0.011);
                Assert.Equal(a.GroupID, b.GroupID);
                Assert.Equal(a.SubflowsheetName, b.SubflowsheetName);
            }
            foreach (string id in streams)
            {
                Stream a = StreamOf(f, id), b = StreamOf(g, id);
                for (int side = 0; side < 2; side++)
                {
                    Assert.Equal(a.m_pPort[side].m_BlockName, b.m_pPort[side].m_BlockName);
                    Assert.Equal(a.m_pPort[side].Port.IconPortName, b.m_pPort[side].Port.IconPortName);
                }
                Assert.Equal(a.RouteNodeCount, b.RouteNodeCount);
                for (int i = 0; i < a.RouteNodeCount; i++)
                {
                    Assert.InRange(b.GetVector(i).m_nX - a.GetVector(i).m_nX, -1, 1);
                    Assert.InRange(b.GetVector(i).m_nY - a.GetVector(i).m_nY, -1, 1);
                }
                Assert.Equal(a.Texts.ConvertAll(t => t.Content), b.Texts.ConvertAll(t => t.Content));
                Assert.Equal(a.GroupID, b.GroupID);
            }
        }

        [Fact]
        public void TransformsAndTheirInverses()
        {
            Flowsheet f = LoadSample();
            // The view is set to 800 by 600. This first ZoomView(4) returns true; the same call
            // made again below returns false.
            f.Resize(800, 600);
            Assert.True(f.ZoomView(4));
            Pfsenv env = f.Env;

            double dx, dy, x, y;
            // A world point goes to device units and back, and must return to the same point.
            env.WcToDvc(1.25, -3.5, out dx, out dy);
            env.DvcToWc(dx, dy, out x, out y);
            // The precision argument 9 compares to nine decimal places.
            Assert.Equal(1.25, x, 9);
            Assert.Equal(-3.5, y, 9);

            // Zoom full fits the flowsheet into the view, and ZoomScale says how much a world
            // rectangle overfills it.
            double minX, maxX, minY, maxY;
            f.GetDeviceSize(out minX, out maxX, out minY, out maxY);
            // After the zoom, the flowsheet's device extent lies inside the 800 by 600 view.
            Assert.True(minX >= 0 && minY >= 0 && maxX <= 800 && maxY <= 600);
            Assert.False(f.ZoomView(4));
            // Dividing by ScaleFactor turns 1600 and 100 device units into world units. The width
            // ratio, 1600/800 = 2, is the expected result; the height ratio is only about 0.17.
            Assert.Equal(2f, f.ZoomScale(0, 1600 / env.ScaleFactor, 0, -100 / env.ScaleFactor), 4);
        }

        [Fact]
        public void SubflowsheetsByRelativeAndFullName()
        {
            Flowsheet f = LoadSample();
            // Names resolve relative to the flowsheet they are asked of, and dots separate the
            // levels.
            Flowsheet react = f.Subflowsheet("REACT"), cool = f.Subflowsheet("REACT.COOL");
            Assert.Equal("REACT", react.FullName);
            Assert.Equal("REACT.COOL", cool.FullName);
            Assert.Same(cool, react.Subflowsheet("COOL"));
            // COOL is not a direct child of the top level, so the top returns null for it; an
            // unknown last part also gives null.
            Assert.Null(f.Subflowsheet("COOL"));
            Assert.Null(f.Subflowsheet("REACT.NONE"));
            // With false only REACT is counted; with true the nested REACT.COOL is added.
            Assert.Equal(new[] { 1, 2 }, new[] { f.SubflowsheetsCount(false), f.SubflowsheetsCount(true) });
            // Index 1 in the nested count names REACT.COOL.
            Assert.Equal("REACT.COOL", f.SubflowsheetName(1, true));
            Assert.Equal("REACT", f.SearchBlock("R1", 1).SubflowsheetName);
            Assert.Equal("REACT.COOL.E1", cool.SearchBlock("E1", 1).ObjectPath);
            // A subflowsheet uses the same icon library instance as its parent.
            Assert.Same(f.IconLib, cool.IconLib);
            Assert.Equal("REACT", f.NextFlowsheet(false, "REACT"));
        }

        [Fact]
        public void SectionsShowTheirBlocksAndBoxTheStreamsLeavingThem()
        {
            Flowsheet f = LoadSample();
            f.Draw0();
            Pfsenv env = f.Env;
            // Before any section is viewed, NextSection(false) gives Feed; after Feed is viewed it
            // gives Separation.
            Assert.Equal("Feed", f.NextSection(false));
            f.ViewSection("Feed");
            Stream s3 = StreamOf(f, "S3"), s4 = StreamOf(f, "S4"), s5 = StreamOf(f, "S5");
            Assert.True(f.SearchBlock("M1", 1).IsVisible(env));
            // V1 lies outside Feed. The feed terminal S1f is shown, but the product terminal S5p
            // is not.
            Assert.False(f.SearchBlock("V1", 1).IsVisible(env));
            Assert.True(f.SearchBlock("S1f", 1).IsVisible(env));
            Assert.False(f.SearchBlock("S5p", 1).IsVisible(env));
            Assert.True(s3.IsVisible(env) && s4.IsVisible(env));
            // S5 is hidden, while S3 and S4, which reach into Feed, stay visible.
            Assert.False(s5.IsVisible(env));
            // In this view S4's StreamIndex is 2; once all sections are shown it goes back to 0.
            Assert.Equal(new[] { 0, 2 }, new[] { s3.StreamIndex, s4.StreamIndex });
            // TerminalSection(env, 1) names the section of S4's sink end, which lies outside the
            // view.
            Assert.Equal("Separation", s4.TerminalSection(env, 1));
            Assert.Equal("Separation", f.NextSection(false));

            // As PfsCtrl.FilterObject does it: a section box at the hidden end takes the stream.
            int x, y;
            // For S4 the side character is 'r', and x and y receive the device point where the box
            // is placed.
            Assert.Equal('r', s4.SectionBoxPosition(env, out x, out y));
            Block box = f.AddBlock(x, y, "PROD.MATERIAL", null, 0, null, float.NaN, float.NaN);
            box.SectionBox = "Separation";
            List<string> updated = new List<string>();
            // The handler is attached only after the box is set up, so it records only events from
            // Reconnect and the reroute.
            f.FlowsheetEvent += (sender, e) => updated.Add(e.Event + " " + e.Value);
            // The route now ends at the box's port, yet m_pPort[1] still reports V1, as checked
            // below.
            s4.Reconnect(1, box, box.Ports[0]);
            f.RerouteStreams(false);
            Assert.Contains("UpdateStream S4", updated);
            Vector end = s4.GetVector(s4.RouteNodeCount - 1);
            Assert.Equal((box.Ports[0].IX, box.Ports[0].IY), (end.m_nX, end.m_nY));
            Assert.Same(f.SearchBlock("V1", 1), s4.m_pPort[1].Port.Block);
            StringWriter xaml = new StringWriter();
            f.GenXaml(xaml, false, false, null, false, true);
            // The section box is written into the XAML under its own ID.
            Assert.Contains("<yy:SectionBox ID=\"" + box.GetID() + "\"", xaml.ToString());

            // Viewing all sections again gives the stream back its own end, and the box is not drawn.
            env.ViewAllSections = true;
            Assert.True(s4.IsVisible(env));
            // With all sections shown, S4's StreamIndex drops from 2 back to 0.
            Assert.Equal(0, s4.StreamIndex);
            xaml = new StringWriter();
            f.GenXaml(xaml, false, false, null, false, true);
            Assert.DoesNotContain("SectionBox", xaml.ToString());
            // Rerouting after the switch ends S4's route at V1's port again.
            f.RerouteStreams(false);
            end = s4.GetVector(s4.RouteNodeCount - 1);
            Assert.Equal((s4.m_pPort[1].Port.IX, s4.m_pPort[1].Port.IY), (end.m_nX, end.m_nY));
        }

        [Fact]
        public void RegenerateKeepsASectionBoxByItsPortAndUnusedBoxesOut()
        {
            Flowsheet f = LoadSample();
            f.Draw0();
            Pfsenv env = f.Env;
            f.ViewSection("Feed");
            Stream s4 = StreamOf(f, "S4");
            Assert.True(s4.IsVisible(env));
            int x, y, bx, by;
            s4.SectionBoxPosition(env, out x, out y);
            Block box = f.AddBlock(x, y, "PROD.MATERIAL", null, 0, null, float.NaN, float.NaN);
            // A second box far off at (5000, 5000) gets the same section but is joined to no
            // stream.
            Block unused = f.AddBlock(5000, 5000, "PROD.MATERIAL", null, 0, null, float.NaN, float.NaN);
            box.SectionBox = unused.SectionBox = "Separation";
            s4.Reconnect(1, box, box.Ports[0]);

            // After Regenerate(true), the box used by S4 must sit exactly at the point
            // SectionBoxPosition reports, and the unused box must not widen the device extent.
            f.Regenerate(true);
            s4.SectionBoxPosition(env, out x, out y);
            env.WcToDvc(box.m_bx[0], box.m_by[0], out bx, out by);
            Assert.Equal((x, y), (bx, by));
            double minX, maxX, minY, maxY;
            f.GetDeviceSize(out minX, out maxX, out minY, out maxY);
            Assert.True(maxX < 5000 && maxY < 5000);
        }

        [Fact]
        public void DrawAndRegeneratePlaceTheObjects()
        {
            Flowsheet f = LoadSample();
            List<string> events = new List<string>();
            f.FlowsheetEvent += (sender, e) => events.Add(e.Event);
            f.Draw0();
            // Draw0 raises exactly one event on this flowsheet, Size.
            Assert.Equal(new[] { "Size" }, events.ToArray());
            Assert.True(StreamOf(f, "S3").RouteNodeCount >= 2);

            f.Regenerate(true);
            // After regeneration, the main line's blocks are ordered by world x from the feed
            // terminal to the product terminal.
            float[] xs = Array.ConvertAll(new[] { "S1f", "M1", "H1", "V1", "S5p" }, id => f.SearchBlock(id, 1).m_bx[0]);
            for (int i = 1; i < xs.Length; i++)
                Assert.True(xs[i - 1] < xs[i]);
            Stream s3 = StreamOf(f, "S3");
            Vector start = s3.GetVector(0);
            // A regenerated route starts exactly at its source port's device point.
            Assert.Equal((s3.m_pPort[0].Port.IX, s3.m_pPort[0].Port.IY), (start.m_nX, start.m_nY));
        }

        [Fact]
        public void LoaderErrorPaths()
        {
            Flowsheet f = LoadSample();
            // An unknown ID, or a known ID searched with another second argument, gives null
            // rather than throwing.
            Assert.Null(f.SearchBlock("B9", 1));
            Assert.Null(f.SearchObject("M1", 2));
            Assert.Null(f.SearchObject("P1", 9));

            // A minimal valid block, reused as the first part of each stream case.
            string m1 = "<Block name=\"M1\" icon=\"MIXER.BLOCK\"><Location x=\"0\" y=\"0\"/></Block>";
            // A stream end with no such port, or no such block without a terminal.
            Assert.Throws<XmlException>(() => Load(m1 + "<Stream name=\"S\"><SourceBlock name=\"M1\" port=\"X\"/><SinkBlock name=\"M1\"/></Stream>"));
            Assert.Throws<XmlException>(() => Load(m1 + "<Stream name=\"S\"><SourceBlock name=\"M1\"/><SinkBlock name=\"B9\"/></Stream>"));
            // Malformed: a block without its place, a stream without an end, an icon the library lacks.
            Assert.Throws<XmlException>(() => Load("<Block name=\"M1\" icon=\"MIXER.BLOCK\"/>"));
            Assert.Throws<XmlException>(() => Load(m1 + "<Stream name=\"S\"><SourceBlock name=\"M1\"/></Stream>"));
            // An icon absent from the library throws ArgumentException rather than XmlException.
            Assert.Throws<ArgumentException>(() => Load("<Block name=\"M1\" icon=\"NONE.BLOCK\"><Location x=\"0\" y=\"0\"/></Block>"));
        }
    }
}
