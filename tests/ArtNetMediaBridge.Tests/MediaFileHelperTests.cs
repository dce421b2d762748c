/*
 * Runs the video, image and combined media-type checks against upper-, lower- and mixed-case
 * extensions and a Windows path. An audio file counts as neither, and empty, blank or null paths
 * also give false.
 */
using ArtNetMediaBridge.Helpers;
using Xunit;

namespace ArtNetMediaBridge.Tests;

public class MediaFileHelperTests
{
    [Theory]
    [InlineData("clip.MP4", true, false)]
    [InlineData(@"C:\shows\intro.mkv", true, false)]
    [InlineData("logo.JPeG", false, true)]
    [InlineData("mask.webp", false, true)]
    [InlineData("song.mp3", false, false)]
    [InlineData("", false, false)]
    [InlineData("   ", false, false)]
    [InlineData(null, false, false)]
    public void Files_are_typed_by_extension_in_any_case(string? path, bool isVideo, bool isImage)
    {
        Assert.Equal(isVideo, MediaFileHelper.IsVideoFile(path));
        Assert.Equal(isImage, MediaFileHelper.IsImageFile(path));
        Assert.Equal(isVideo || isImage, MediaFileHelper.IsVisualFile(path));
    }
}
