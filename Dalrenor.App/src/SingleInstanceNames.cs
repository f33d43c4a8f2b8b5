namespace Dalrenor.App;

/// <summary>The names of the kernel objects that keep one running copy per environment: the mutex the owner holds and
/// the event a second launch signals. Both live in the user's session namespace and carry the environment's name.</summary>
internal static class SingleInstanceNames
{
    public static string Mutex(string environment) => $@"Local\Dalrenor-{environment}-instance";

    public static string Activate(string environment) => $@"Local\Dalrenor-{environment}-activate";
}
