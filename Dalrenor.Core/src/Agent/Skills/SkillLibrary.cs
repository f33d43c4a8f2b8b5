namespace Dalrenor.Core.Agent.Skills;

/// <summary>
/// The process's one skill store, and the parent's read of it.
/// </summary>
/// <remarks>
/// A store that cannot be read ends in an empty section rather than a conversation that will not start.
/// </remarks>
public static class SkillLibrary
{
    /// <summary>
    /// volatile makes a store set on one thread visible to readers on others without a lock.
    /// </summary>
    private static volatile SkillStore? _current;

    /// <summary>
    /// Whichever store this process serves, or <c>null</c> before the running build has arranged one.
    /// </summary>
    public static SkillStore? Current
    {
        get => _current;
        set => _current = value;
    }

    /// <summary>
    /// The names and descriptions an enabled skill contributes, always in the parent's system prompt.
    /// </summary>
    public static string IndexSection() => Index().Section;

    /// <summary>
    /// The section the prompt carries and the pointer it opens with, from one read.
    /// </summary>
    public static (string Section, string Pointer) Index()
    {
        // Only I/O, access and invalid-state failures are caught; any other exception still
        // escapes.
        try
        {
            // No store yet gives the same empty pair as a failed read.
            return _current?.Index() ?? ("", "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return ("", "");
        }
    }
}
