/*
 * Carries a marker's name, color hex and note, each optionally null.
 */
namespace Dalrenor.App.Controls;

internal sealed record MarkerEdit(string? Name, string? ColorHex, string? Note);
