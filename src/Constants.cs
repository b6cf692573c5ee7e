namespace PfsCtrl
{
    /// <summary>
    /// Cursor modes held in PfsCtrl.m_curCursorMode (the CursorMode property); the numbers are
    /// the literals the control compares with.
    /// </summary>
    public enum CursorModeEnum
    {
        Selection = 4,
        Connect = 8,
        InsertElement = 11,
        AutoStream = 13,
        Dropper = 15,
        ZoomArea = 21,
        Find = 22,
        Measure = 23
    }

    /// <summary>Stream end of a terminal or a port (Terminal.EndType, pfslib Port.IOtype).</summary>
    public enum EndType { INLET = 0, OUTLET = 1 }

    /// <summary>Colours for Block.Highlight(string): Normal clears the highlight.</summary>
    public static class HighlightOption
    {
        public const string Solid = "Red";
        public const string Normal = null;
    }

    /// <summary>Group kinds that PfsCtrl.SearchDeleted takes, after Pfsobj.PfsType's kinds.</summary>
    public static class PfsGroup
    {
        public const int Pipeline = 2;
        public const int Loop = 3;
    }
}
