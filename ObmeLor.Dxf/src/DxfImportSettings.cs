/*
 * Holds the options for a DXF import: output image size, support folders, layout name and whether
 * to auto-fit.
 */
using System.Drawing;
using ObmeLor.Core;
using netDxf.Tables;

namespace ObmeLor.Dxf;

public class DxfImportSettings
{
    public string LayoutName { get; set; }
    public bool AutoFit { get; set; }
    public Size ImageSize;
    public string[] SupportFolders;

    public DxfImportSettings(Size? imageSize = null, string[] supportFolders = null, string layoutName = null, bool autoFit = true)
    {
        AutoFit = autoFit;
        // With no arguments, the size is 2048 by 2048 and the layout name is "Model".
        ImageSize = imageSize ?? new Size(2048, 2048);
        SupportFolders = supportFolders;
        LayoutName = layoutName ?? "Model";
    }
}
