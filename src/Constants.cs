namespace PfsCtrl
{
    /// <summary>
    /// Cursor modes held in PfsCtrl.m_curCursorMode (the CursorMode property). The same modes are
    /// named CursorMode, CtrlMode, CursorType and Pfs.Cursor by different parts of the control;
    /// the numbers are the literals the control compares with.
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

    public static class CursorMode
    {
        public const int MOVE = (int)CursorModeEnum.Selection;
        public const int CONNECT = (int)CursorModeEnum.Connect;
    }

    public static class CtrlMode
    {
        public const int pfsARROW = (int)CursorModeEnum.Selection;
    }

    public static class CursorType
    {
        public const int MEASURE = (int)CursorModeEnum.Measure;
    }

    /// <summary>Stream end of a terminal or a port (Terminal.EndType, pfslib Port.IOtype).</summary>
    public enum EndType { INLET = 0, OUTLET = 1 }

    /// <summary>Colours for Block.Highlight(string): Normal clears the highlight.</summary>
    public static class HighlightOption
    {
        public const string Solid = "Red";
        public const string Normal = null;
    }

    /// <summary>Group kinds that PfsCtrl.SearchDeleted takes, after Pfsobj.PfsType's kinds (RefreshObjects passes 2 and 3).</summary>
    public static class PfsGroup
    {
        public const int Pipeline = 2;
        public const int Loop = 3;
    }

    public static class PfsIconType
    {
        public const int EngDefIcon = (int)Block.IconTypeEnum.ABEProcess;
    }
}

namespace Pfs
{
    /// <summary>Cursor modes under other names (see PfsCtrl.CursorModeEnum).</summary>
    public static class Cursor
    {
        public const int Insert = (int)PfsCtrl.CursorModeEnum.InsertElement;
        public const int Connect = (int)PfsCtrl.CursorModeEnum.Connect;
        public const int PrintArea = (int)PfsCtrl.CursorModeEnum.ZoomArea;
        public const int Find = (int)PfsCtrl.CursorModeEnum.Find;
        public const int Hand = (int)PfsCtrl.CursorModeEnum.Selection;
    }
}
