/*
 * Builds a new four-point mask at the unit-square corners, ordered around the edge.
 */
using System.Collections.Generic;
using ArtNetMediaBridge.Models;

namespace ArtNetMediaBridge.Helpers;

public static class MaskDefaults
{
    public static List<MaskPoint> CreateRectangle() =>
    [
        new MaskPoint(0, 0),
        new MaskPoint(1, 0),
        new MaskPoint(1, 1),
        new MaskPoint(0, 1)
    ];
}
