using System;

namespace pfslib
{
    /// <summary>
    /// Drawing environment of a flowsheet: the scale, the grid and the transforms between world
    /// coordinates (WC, y up) and device coordinates (DVC, pixels at zoom 1, y down):
    /// dvcX = (x - offsetX) * ScaleFactor, dvcY = (offsetY - y) * ScaleFactor.
    /// </summary>
    public class Pfsenv
    {
        internal const float DefaultScaleFactor = 100f;

        internal double m_offsetX;
        internal double m_offsetY;
        internal int m_width;
        internal int m_height;
        internal string m_section;

        public Pfsenv()
        {
            Grid = 0.1;
            ViewAllSections = true;
            Reset();
        }

        public float Scale { get; set; }
        public float ScaleFactor { get; set; }
        public double Grid { get; set; }
        public bool SnapOn { get; set; }
        public bool ViewAllSections { get; set; }

        /// <summary>
        /// A world coordinate put on the grid mesh.
        /// </summary>
        internal double Snap(double v)
        {
            return Math.Round(v / Grid) * Grid;
        }

        /// <summary>
        /// Back to the default scale with the world origin at the device origin.
        /// </summary>
        internal void Reset()
        {
            SetView(DefaultScaleFactor, 0, 0);
            m_section = null;
            ViewAllSections = true;
        }

        internal void SetView(float scaleFactor, double offsetX, double offsetY)
        {
            ScaleFactor = scaleFactor;
            Scale = 1f / scaleFactor;
            m_offsetX = offsetX;
            m_offsetY = offsetY;
        }

        public void WcToDvc(float x, float y, out int dx, out int dy)
        {
            double ddx, ddy;
            WcToDvc(x, y, out ddx, out ddy);
            dx = (int)Math.Round(ddx);
            dy = (int)Math.Round(ddy);
        }

        public void WcToDvc(double x, double y, out double dx, out double dy)
        {
            dx = (x - m_offsetX) * ScaleFactor;
            dy = (m_offsetY - y) * ScaleFactor;
        }

        public void DvcToWc(int dx, int dy, out float x, out float y)
        {
            double wx, wy;
            DvcToWc(dx, dy, out wx, out wy);
            x = (float)wx;
            y = (float)wy;
        }

        public void DvcToWc(double dx, double dy, out double x, out double y)
        {
            x = m_offsetX + dx / ScaleFactor;
            y = m_offsetY - dy / ScaleFactor;
        }

        /// <summary>
        /// The device length of a world length, as a magnitude.
        /// </summary>
        public void WcToDvcDelta(float d, out int dd)
        {
            dd = (int)Math.Round(Math.Abs(d) * ScaleFactor);
        }

        /// <summary>
        /// The world length of a device length, as a magnitude.
        /// </summary>
        public void DvcToWcDelta(int dd, out double d)
        {
            d = Math.Abs(dd) / (double)ScaleFactor;
        }

        /// <summary>
        /// The coefficients of the transforms above; height is the device height of the view.
        /// </summary>
        public void GetViewCoeff(out double scaleFactor, out double offsetX, out double offsetY, out double height)
        {
            scaleFactor = ScaleFactor;
            offsetX = m_offsetX;
            offsetY = m_offsetY;
            height = m_height;
        }
    }
}
