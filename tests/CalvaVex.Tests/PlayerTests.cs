/*
 * The player's rule that needs no window: which web addresses VLC plays as they are and which are
 * pages whose video yt-dlp has to find first.
 */
using Xunit;

namespace CalvaVex.Tests;

public class PlayerTests
{
    [Fact]
    public async Task AStreamAddressPlaysAsItIsWithoutYtDlp()
    {
        const string stream = "https://media.example.org/clips/intro.m3u8?token=abc";
        Assert.Equal(stream, await WebVideo.StreamAsync(stream));
    }

    [Fact]
    public void VideoPagesNeedALookupButMediaFilesAndOtherSchemesDoNot()
    {
        Assert.True(WebVideo.NeedsLookup("https://www.youtube.com/watch?v=dQw4w9WgXcQ"));
        Assert.True(WebVideo.NeedsLookup("http://vimeo.com/76979871"));
        Assert.False(WebVideo.NeedsLookup("https://example.org/films/Holiday.MP4"));
        Assert.False(WebVideo.NeedsLookup("rtsp://camera.local/live"));
    }
}
