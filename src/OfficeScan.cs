using System.Runtime.InteropServices;

namespace DalneRen.Core;

/// <summary>One flagged item inside an Office document.</summary>
public sealed class FlaggedItem
{
    /// <summary>Human-readable location of the item in the document.</summary>
    public string Location { get; init; } = "";

    /// <summary>Comma-joined matched terms.</summary>
    public string Words { get; init; } = "";

    /// <summary>Display snippet of the raw item text.</summary>
    public string Snippet { get; init; } = "";

    /// <summary>
    /// Backend handle used by the host to act on this item.
    /// </summary>
    public object? Tag { get; init; }
}

/// <summary>Result of scanning an opened Office document.</summary>
public sealed class OfficeScanReport
{
    /// <summary>Summary line of the scan.</summary>
    public string Summary { get; set; } = "";

    /// <summary>
    /// Read-only reference; callers add items to this list.
    /// </summary>
    public List<FlaggedItem> Items { get; } = new();
}

/// <summary>Native COM plumbing for attaching to running Office applications.</summary>
internal static class ComHelper
{
    [DllImport("ole32.dll")]
    private static extern int CLSIDFromProgID(
        [MarshalAs(UnmanagedType.LPWStr)] string progId, out Guid clsid);

    [DllImport("oleaut32.dll")]
    private static extern int GetActiveObject(
        ref Guid rclsid, IntPtr pvReserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object? ppunk);

    /// <summary>
    /// Attaches to a running Office application instance through the Running
    /// Object Table (oleaut32!GetActiveObject). Returns null when that
    /// application is not running.
    /// </summary>
    public static object? GetActive(string progId)
    {
        // Nonzero HRESULT means the ProgID is not registered.
        if (CLSIDFromProgID(progId, out Guid clsid) != 0)
            return null;
        // Nonzero HRESULT (typically no instance in the Running Object Table) maps to null, not an
        // exception.
        if (GetActiveObject(ref clsid, IntPtr.Zero, out object? app) != 0)
            return null;
        return app;
    }

    /// <summary>Packs COLORREF-style RGB used by Word/Excel font colors.</summary>
    public static int Rgb(int r, int g, int b) => r + (g << 8) + (b << 16);

    /// <summary>
    /// Errors are swallowed so releasing never throws; non-COM objects and null are ignored.
    /// </summary>
    public static void Release(object? o)
    {
        try
        {
            if (o != null && Marshal.IsComObject(o))
                Marshal.ReleaseComObject(o);
        }
        catch { }
    }
}
