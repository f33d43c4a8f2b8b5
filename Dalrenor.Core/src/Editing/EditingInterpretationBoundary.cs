/*
 * Editing enums: which edge a fade is on, fill or fit, and ten layout arrangements.
 */
namespace Dalrenor.Core.Editing;

public enum FadeEdge
{
    In,
    Out,
}

public enum LayoutFit
{
    Fill,
    Fit,
}

public enum LayoutKind
{
    Full,
    SideBySide,
    TopBottom,
    PipBottomRight,
    PipBottomLeft,
    PipTopRight,
    PipTopLeft,
    Grid2x2,
    MainSidebar,
    ThreeUp,
}

