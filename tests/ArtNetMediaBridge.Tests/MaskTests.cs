/*
 * Serializes a default rectangle mask with one edited corner and checks that System.Text.Json
 * restores all four points in order, with their X and Y values.
 */
using System.Text.Json;
using ArtNetMediaBridge.Helpers;
using ArtNetMediaBridge.Models;
using Xunit;

namespace ArtNetMediaBridge.Tests;

public class MaskTests
{
    [Fact]
    public void Rectangle_mask_survives_a_json_round_trip()
    {
        var mask = MaskDefaults.CreateRectangle();
        mask[2].X = 0.75;

        var json = JsonSerializer.Serialize(mask);
        var restored = JsonSerializer.Deserialize<List<MaskPoint>>(json)!;

        Assert.Equal(
            new[] { (0.0, 0.0), (1.0, 0.0), (0.75, 1.0), (0.0, 1.0) },
            restored.Select(p => (p.X, p.Y)));
    }
}
