/*
 * Watermark option enums: flip modes, where the two single flips add up to All, and nine anchor
 * positions plus tiling.
 */
namespace PdfOfficeConvert
{
    public enum WaterSettingFlip
    {
        None = 0,
        Horizontal = 1,
        Vertical = 2,
        All = 3
    }
    public enum WaterSettingLocation
    {
        LeftTop = 0,
        Top = 1,
        RightTop = 2,
        Left = 3,
        Center = 4,
        Right = 5,
        LeftBottom = 6,
        Bottom = 7,
        RightBottom = 8,
        Tiled = 9
    }
}
