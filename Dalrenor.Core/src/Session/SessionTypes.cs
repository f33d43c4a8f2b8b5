/*
 * Session enums for clip attribute domains, edit origin, layout presets and matte aspects, plus a
 * dispatcher contract that reports thread access and invokes a function for its result.
 */
namespace Dalrenor.Core.Session;

public enum ClipAttributeDomain
{
    Color,
    Effects,
    Transform,
    Crop,
    Fades,
    Audio,
}

public enum EditOrigin
{
    Editor,
    Agent,
}

public enum EditorLayoutPreset
{
    Default,
    Media,
    Vertical,
    Preview,
}

public interface IProjectSessionDispatcher
{
    bool HasThreadAccess { get; }
    T Invoke<T>(Func<T> operation);
}

public enum MatteAspect
{
    Project,
    SixteenNine,
    NineSixteen,
    OneOne,
    FourThree,
    NineFourteen,
    TwoPointFourOne,
}
