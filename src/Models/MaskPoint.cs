namespace ArtNetMediaBridge.Models;

/// <summary>
/// Mask vertex in normalized 0..1 coordinates of the layer; settable so the mask editor can move
/// points in place, and serialized with the cue.
/// </summary>
public class MaskPoint(double x, double y)
{
    public double X { get; set; } = x;
    public double Y { get; set; } = y;
}
