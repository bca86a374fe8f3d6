/*
 * Tests NetworkSelfHealingState, which turns timestamped connectivity statuses into pause and
 * resume decisions. Repeated NoInternet reports pause only at a threshold. Captive-portal pauses
 * expire after a time to live and are capped per hour. A permanent pause ignores every status.
 * Times are passed as tick counts, so the tests drive the clock without waiting.
 */
using System;
using ObriDex.Helper;
using Xunit;
using Status = ObriDex.Helper.CaptivePortalDetector.ConnectivityStatus;
using Decision = ObriDex.Helper.NetworkSelfHealingState.Decision;

namespace ObriDex.Tests
{
    public class NetworkSelfHealingStateTests
    {
        /// <summary>
        /// A fixed UTC base keeps every At value the same across runs. Only the offsets from it
        /// matter to the state.
        /// </summary>
        private static readonly long T0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
        /// <summary>
        /// For example, At(10) is T0 plus 10 × TimeSpan.TicksPerSecond, that is 100,000,000 ticks
        /// later.
        /// </summary>
        private static long At(int seconds) => T0 + seconds * TimeSpan.TicksPerSecond;

        [Fact]
        public void No_internet_pauses_only_at_the_threshold_and_connection_resumes()
        {
            var state = new NetworkSelfHealingState();
            // The loop gives threshold minus one NoInternet reports that all return None. The next
            // report, at At(10), reaches the threshold and pauses.
            for (int i = 1; i < NetworkSelfHealingState.NoInternetPauseThreshold; i++)
                Assert.Equal(Decision.None, state.ProcessConnectivityStatus(Status.NoInternet, At(i)));
            Assert.Equal(Decision.PauseFiltering, state.ProcessConnectivityStatus(Status.NoInternet, At(10)));
            // While paused, an interface change is not to be handled even with the filter active.
            // After the resume it is handled again.
            Assert.False(state.ShouldHandleInterfaceChange(filterActive: true));

            Assert.Equal(Decision.ResumeFiltering, state.ProcessConnectivityStatus(Status.Connected, At(20)));
            Assert.True(state.ShouldHandleInterfaceChange(filterActive: true));
        }

        [Fact]
        public void Automatic_pauses_are_capped_per_hour_and_expire()
        {
            var state = new NetworkSelfHealingState();
            Assert.Equal(Decision.PauseFiltering, state.ProcessConnectivityStatus(Status.CaptivePortal, At(0)));
            // A second portal report while already paused returns None, not another pause.
            Assert.Equal(Decision.None, state.ProcessConnectivityStatus(Status.CaptivePortal, At(10)));
            // The pause ends by itself after its time to live, even while the portal is still there.
            Assert.Equal(Decision.ResumeFiltering, state.ProcessConnectivityStatus(Status.CaptivePortal, At(NetworkSelfHealingState.PortalPauseTtlSeconds)));
            // The first pause has expired by 400 s, so a second pause is allowed. The Connected
            // report at 500 s resumes it.
            Assert.Equal(Decision.PauseFiltering, state.ProcessConnectivityStatus(Status.CaptivePortal, At(400)));
            Assert.Equal(Decision.ResumeFiltering, state.ProcessConnectivityStatus(Status.Connected, At(500)));
            // A third automatic pause within the hour is refused; after the hour it is allowed again.
            Assert.Equal(Decision.None, state.ProcessConnectivityStatus(Status.CaptivePortal, At(600)));
            // The refused pause leaves filtering running.
            Assert.False(state.IsFilteringPaused);
            // 3601 s is more than an hour after the first pause at 0 s, so that pause no longer
            // counts toward the cap.
            Assert.Equal(Decision.PauseFiltering, state.ProcessConnectivityStatus(Status.CaptivePortal, At(3601)));
        }

        [Fact]
        public void A_permanent_pause_never_expires()
        {
            var state = new NetworkSelfHealingState();
            state.SetPermanentPause();

            // Even Connected, which otherwise resumes, returns None while the permanent pause
            // holds.
            Assert.Equal(Decision.None, state.ProcessConnectivityStatus(Status.Connected, At(0)));
            Assert.Equal(Decision.None, state.ProcessConnectivityStatus(Status.CaptivePortal, At(100000)));
            Assert.True(state.IsPermanentlyPaused);
            Assert.True(state.IsFilteringPaused);
        }
    }
}
