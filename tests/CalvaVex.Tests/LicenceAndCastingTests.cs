/*
 * The trial rules through License.Evaluate and Read, the update check on version texts, and
 * casting: DlnaControl's calls against the stand-in TV, which keeps every action it gets.
 */
using DlnaTv;

namespace CalvaVex.Tests;

public class LicenceAndCastingTests
{
    static readonly DateTime Start = new(2025, 3, 1, 9, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void AFreshTrialIsOpenWithAllItsDays()
    {
        // A null key with first seen, last seen and now all at Start is a trial at its first
        // moment, so every day is left and everything is open.
        var state = License.Evaluate(License.AppMajor, null, Start, Start, Start);
        Assert.Equal(new License.State(License.Kind.Trial, License.TrialDays, true), state);
    }

    [Fact]
    public void PastItsLengthTheTrialRefuses()
    {
        // One minute before the end, a part day still counts as one whole day left.
        var lastDay = Start.AddDays(License.TrialDays).AddMinutes(-1);
        Assert.Equal(new License.State(License.Kind.Trial, 1, true), License.Evaluate(License.AppMajor, null, Start, lastDay, lastDay));
        // At exactly TrialDays after Start the trial is expired, with no days and nothing open, so
        // the trial's end is not inside it.
        var after = Start.AddDays(License.TrialDays);
        Assert.Equal(new License.State(License.Kind.Expired, 0, false), License.Evaluate(License.AppMajor, null, Start, after, after));
    }

    [Fact]
    public void AClockSetBackGivesNoDaysBack()
    {
        // Seen on day 20, then the clock says day 1: still 10 days left, not 29.
        Assert.Equal(10, License.Evaluate(1, null, Start, Start.AddDays(20), Start.AddDays(1)).DaysLeft);
        // Seen after the trial, then the clock goes back into it: still over.
        Assert.False(License.Evaluate(1, null, Start, Start.AddDays(40), Start.AddDays(2)).Everything);
        // A clock set before the trial's start gives no more than the trial's length.
        Assert.Equal(License.TrialDays, License.Evaluate(1, null, Start, null, Start.AddDays(-100)).DaysLeft);
    }

    [Fact]
    public void NoTextIsAKey()
    {
        // Text in the shape of a key that is not a valid one reads as null, not as a licence.
        Assert.Null(License.Read("CALVAVEX-1234-5678-9ABC-DEF0"));
    }

    [Fact]
    public void ANewerReleaseInThisMajorIsFound()
    {
        var json = """{"majors":{"1":{"version":"1.2.0","url":"https://updates.example/get/1.2","notes":"Faster","price":""}}}""";
        // The running major 1 selects the "1" entry, and 1.2.0 is newer than 1.0.0, so it is
        // returned with NewMajor false.
        var found = UpdateCheck.Evaluate(json, new Version(1, 0, 0));
        Assert.NotNull(found);
        Assert.Equal("1.2.0", found.Name);
        Assert.False(found.NewMajor);
        Assert.Equal("https://updates.example/get/1.2", found.Url);
        Assert.Equal("Faster", found.Notes);
    }

    [Fact]
    public void TheSameVersionIsNothingNew()
    {
        // A fourth part is dropped, so 1.0.0.7 is the running 1.0.0.
        var json = """{"majors":{"1":{"version":"1.0.0.7"}}}""";
        // Nothing newer than the running version gives null.
        Assert.Null(UpdateCheck.Evaluate(json, new Version(1, 0, 0)));
    }

    [Fact]
    public void ANewMajorIsFlaggedAndComesAfterThisMajor()
    {
        var json = """{"majors":{"2":{"version":"2.0.0"}}}""";
        // With only a higher major listed, its release is returned and flagged as a new major.
        Assert.True(UpdateCheck.Evaluate(json, new Version(1, 0, 0))?.NewMajor);

        var both = """{"majors":{"2":{"version":"2.0.0"},"1":{"version":"1.1.0"}}}""";
        // When both majors are listed, the running major's release is returned, even though the
        // "2" entry comes first in the text.
        Assert.Equal("1.1.0", UpdateCheck.Evaluate(both, new Version(1, 0, 0))?.Name);
    }

    [Theory]
    [InlineData("http://updates.example/get/1.2")]
    [InlineData("https://notupdates.example/get/1.2")]
    [InlineData("https://updates.example.elsewhere.test/get/1.2")]
    public void ALinkOffTheProductsHttpsHostBecomesTheProductPage(string url)
    {
        var json = """{"majors":{"1":{"version":"1.2.0","url":"URL"}}}""".Replace("URL", url);
        // Each of these links either is not https or is not on the updates.example host, so Url
        // comes back as UpdateCheck.WebPage.
        Assert.Equal(UpdateCheck.WebPage, UpdateCheck.Evaluate(json, new Version(1, 0, 0))?.Url);
    }

    [Theory]
    [InlineData("not json at all")]
    [InlineData("{}")]
    [InlineData("""{"majors":[]}""")]
    [InlineData("""{"majors":{"1":"1.5.0","2":{"version":"two"}}}""")]
    public void AMalformedVersionFileIsNothingNew(string text)
    {
        // Text that is not JSON, has no majors, holds majors as an array, or has bare-string
        // entries or unreadable versions gives null instead of throwing.
        Assert.Null(UpdateCheck.Evaluate(text, new Version(1, 0, 0)));
    }

    /// <summary>
    /// Passing volume: false gives the device no rendering-control address, which makes it a TV
    /// without volume control.
    /// </summary>
    static DlnaDevice Device(StandInTv tv, bool volume = true) =>
        new(tv.Name, tv.Location, tv.AvTransport, volume ? tv.Rendering : null, "uuid:stand-in");

    [Fact]
    public async Task TheTvDoesWhatItIsToldAndSaysWhereItIs()
    {
        using var tv = new StandInTv();
        tv.Load($"http://127.0.0.1:{tv.Port}/clip.mp4");
        var d = Device(tv);

        await DlnaControl.ResumeAsync(d);
        Assert.Equal("PLAYING", await DlnaControl.StateAsync(d));
        await DlnaControl.SeekAsync(d, 65.7);
        // Seek to 65.7 s is sent as the whole second 00:01:05, so the position read back is 65.
        Assert.Equal(65.0, await DlnaControl.PositionAsync(d));
        await DlnaControl.PauseAsync(d);
        Assert.Equal("PAUSED_PLAYBACK", await DlnaControl.StateAsync(d));
        // 0.456 is scaled to the 0–100 range and rounded: 45.6 becomes 46.
        await DlnaControl.SetVolumeAsync(d, 0.456);
        await DlnaControl.StopAsync(d);
        Assert.Equal("STOPPED", await DlnaControl.StateAsync(d));

        var got = tv.Actions;
        // StateAsync sends GetTransportInfo and PositionAsync sends GetPositionInfo, so each read
        // appears among the recorded actions.
        Assert.Equal(["Play", "GetTransportInfo", "Seek", "GetPositionInfo", "Pause", "GetTransportInfo", "SetVolume", "Stop", "GetTransportInfo"],
            got.Select(a => a.Action));
        Assert.All(got, a => Assert.Equal("0", a.Args["InstanceID"]));
        Assert.Equal("1", got[0].Args["Speed"]);
        Assert.Equal(("REL_TIME", "00:01:05"), (got[2].Args["Unit"], got[2].Args["Target"]));
        Assert.Equal(("Master", "46"), (got[6].Args["Channel"], got[6].Args["DesiredVolume"]));
        // SetVolume goes to the RenderingControl service, not to AVTransport like the others.
        Assert.Equal("urn:schemas-upnp-org:service:RenderingControl:1", got[6].Service);
        Assert.Equal(46, tv.Volume);
    }

    [Fact]
    public async Task ATvThatSaysNoIsReportedWithItsReason()
    {
        using var tv = new StandInTv();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => DlnaControl.SeekAsync(Device(tv), 30));
        Assert.Equal("the TV said no to Seek: Transition not available", error.Message);
    }

    [Fact]
    public async Task ATvWithoutVolumeControlIsLeftAlone()
    {
        using var tv = new StandInTv();
        await DlnaControl.SetVolumeAsync(Device(tv, volume: false), 0.8);
        Assert.Empty(tv.Actions);
        Assert.Equal(50, tv.Volume);
    }
}
