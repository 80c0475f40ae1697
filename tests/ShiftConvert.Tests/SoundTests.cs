/*
 * Saves a sound level and style, scrambles the fields, and checks that LoadSettings brings both
 * back.
 */
using App.NativeInterop;
using Xunit;

namespace ShiftConvert.Tests
{
    public class SoundTests
    {
        [Fact]
        public void LevelAndStyleComeBackAfterLoading()
        {
            SoundPlayer.SetLevel(0);
            // Level is already 0, so the tick that SetStyle plays returns before any output opens.
            SoundPlayer.SetStyle(4);
            SoundPlayer.Level = 1; SoundPlayer.Style = 0;
            SoundPlayer.LoadSettings();
            Assert.Equal(0, SoundPlayer.Level);
            Assert.Equal(4, SoundPlayer.Style);
            Assert.False(SoundPlayer.On);
            SoundPlayer.SetLevel(2);
            SoundPlayer.LoadSettings();
            Assert.True(SoundPlayer.On);
        }
    }
}
