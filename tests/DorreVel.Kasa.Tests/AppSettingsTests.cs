using Xunit;

namespace DorreVel.Kasa.Tests
{
    public class AppSettingsTests
    {
        [Fact]
        public void MissingKeysKeepTheDefaults()
        {
            var s = AppSettings.FromJson("{}");
            Assert.True(s.Notifications);
            Assert.True(s.Maximized);
            Assert.Equal(-1, s.UpdateMinute);
            Assert.Null(s.Bounds);
            Assert.False(AppSettings.FromJson("{\"notifications\":false}").Notifications);
        }

        [Fact]
        public void RoundTripKeepsEveryValue()
        {
            var s = AppSettings.FromJson("{}");
            s.StartFullscreen = true;
            s.Bounds = new[] { 10, 20, 800, 600 };
            s.UpdateMinute = 42;
            s.LastScreen = "kitchen";
            s.LocalPrinter = "PDF";
            s.PrintedJobs.Add(7);
            var back = AppSettings.FromJson(s.ToJson());
            Assert.True(back.StartFullscreen);
            Assert.Equal(new[] { 10, 20, 800, 600 }, back.Bounds);
            Assert.Equal(42, back.UpdateMinute);
            Assert.Equal("kitchen", back.LastScreen);
            Assert.Equal("PDF", back.LocalPrinter);
            Assert.Equal(new long[] { 7 }, back.PrintedJobs);
        }

        [Fact]
        public void OutOfRangeValuesAreIgnored()
        {
            var s = AppSettings.FromJson("{\"bounds\":[1,2,3],\"updateMinute\":60,\"lastScreen\":\"waiter\"}");
            Assert.Null(s.Bounds);
            Assert.Equal(-1, s.UpdateMinute);
            Assert.Null(s.LastScreen);
            Assert.Equal(-1, AppSettings.FromJson("{\"updateMinute\":-5}").UpdateMinute);
        }
    }
}
