namespace Dalrenor.Generation;

internal static class RequestUriExtensions
{
    /// <summary>Reads a redirect target that carries no base as an absolute request address.</summary>
    public static Uri ParseAbsoluteRequestUri(this Uri uri) =>
        Uri.TryCreate(uri.OriginalString, UriKind.Absolute, out var absolute)
            ? absolute
            : throw new InvalidOperationException("Redirect response did not include an absolute Location.");
}
