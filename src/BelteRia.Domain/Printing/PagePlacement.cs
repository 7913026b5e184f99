namespace BelteRia.Domain.Printing;

/// <summary>Where a scaled image lands inside its area: offsets from the top-left corner, and its size.</summary>
public readonly record struct PagePlacement(int X, int Y, int Width, int Height);
