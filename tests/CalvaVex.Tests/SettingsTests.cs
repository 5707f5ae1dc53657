/*
 * The settings file: saved into the test run's own data folder and read back as it was written.
 */
namespace CalvaVex.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsRoundTripThroughTheDataFolder()
    {
        var data = new AppData { PaneWidth = 420, Loop = false };
        data.Lists.Add(new SavedList { Name = "Evening", Layout = LayoutKind.Columns3 });
        data.Ratings[@"C:\Videos\Trip.mp4"] = 4;
        data.Tags[@"C:\Videos\Trip.mp4"] = ["beach"];
        data.Save();

        Assert.True(File.Exists(Path.Combine(TestRun.DataFolder, "library.json")));
        var back = AppData.Load();
        Assert.Equal(420, back.PaneWidth);
        Assert.False(back.Loop);
        Assert.Equal(LayoutKind.Columns3, Assert.Single(back.Lists).Layout);
        // Paths are matched whatever their case, after loading as before.
        Assert.Equal(4, back.Ratings[@"c:\videos\trip.mp4"]);
        Assert.Equal(["beach"], back.Tags[@"C:\VIDEOS\TRIP.MP4"]);
    }
}
