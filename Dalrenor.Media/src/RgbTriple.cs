namespace Dalrenor.Media;

/// <summary>A red, green, blue measurement, each channel 0–1.</summary>
public readonly record struct RgbTriple(double R, double G, double B);
