using System.Collections.Generic;

namespace ObriDex.Helper
{
    /// <summary>
    /// Small policy engine behind the captive-portal/pause self-healing behaviour.
    /// Kept Windows-free so the abuse guards, sliding window and permanent pause
    /// can be tested directly.
    /// </summary>
    public class NetworkSelfHealingState
    {
        public const int NoInternetPauseThreshold = 3;
        public const int PortalPauseTtlSeconds = 300;
        /// <summary>Cap on AUTOMATIC pause oscillation. Beyond this many entries inside the
        /// one-hour sliding window, network-driven pauses stop; a permanent pause always wins.</summary>
        public const int MaxAutoPausesPerHour = 2;

        private bool _filteringPaused;
        private bool _permanentPause;
        private int _noInternetStrikes;
        private long _pauseStartedTicks;
        private readonly Queue<long> _autoPauseHistory
            = new Queue<long>();

        public bool IsFilteringPaused
        {
            get { return _filteringPaused; }
        }
        public bool IsPermanentlyPaused
        {
            get { return _permanentPause; }
        }
        public int NoInternetStrikes
        {
            get { return _noInternetStrikes; }
        }

        public void SetPermanentPause()
        {
            _filteringPaused = true;
            _permanentPause = true;
            _noInternetStrikes = 0;
        }

        public void ClearPermanentPause()
        {
            _permanentPause = false;
            _filteringPaused = false;
            _noInternetStrikes = 0;
        }

        public enum Decision { None, PauseFiltering, ResumeFiltering }

        /// <summary>Evaluates the status at the current UTC time.</summary>
        public Decision ProcessConnectivityStatus(CaptivePortalDetector.ConnectivityStatus status)
        {
            return ProcessConnectivityStatus(status, System.DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// Every automatic pause has abuse guards: automatic pauses are rate-limited
        /// (MaxAutoPausesPerHour over a sliding window) and an automatic pause expires by
        /// itself (PortalPauseTtlSeconds) so the filter recovers even without a network
        /// event. A permanent pause always wins and never auto-expires.
        /// nowUtcTicks: DateTime.UtcNow.Ticks at probe time.
        /// </summary>
        public Decision ProcessConnectivityStatus(CaptivePortalDetector.ConnectivityStatus status, long nowUtcTicks)
        {
            switch (status)
            {
                case CaptivePortalDetector.ConnectivityStatus.Connected:
                    _noInternetStrikes = 0;
                    if (_filteringPaused && !_permanentPause)
                    {
                        _filteringPaused = false;
                        return Decision.ResumeFiltering;
                    }
                    return Decision.None;

                case CaptivePortalDetector.ConnectivityStatus.CaptivePortal:
                    _noInternetStrikes = 0;
                    if (AutoPauseExpired(nowUtcTicks))
                    {
                        _filteringPaused = false;
                        return Decision.ResumeFiltering;
                    }
                    if (!_filteringPaused && TryRecordAutoPause(nowUtcTicks))
                    {
                        _filteringPaused = true;
                        return Decision.PauseFiltering;
                    }
                    return Decision.None;

                case CaptivePortalDetector.ConnectivityStatus.NoInternet:
                    _noInternetStrikes++;
                    if (AutoPauseExpired(nowUtcTicks))
                    {
                        _filteringPaused = false;
                        return Decision.ResumeFiltering;
                    }
                    if (_noInternetStrikes >= NoInternetPauseThreshold && !_filteringPaused && TryRecordAutoPause(nowUtcTicks))
                    {
                        _filteringPaused = true;
                        return Decision.PauseFiltering;
                    }
                    return Decision.None;
            }
            return Decision.None;
        }

        private bool AutoPauseExpired(long nowUtcTicks)
        {
            return _filteringPaused && !_permanentPause
                && (nowUtcTicks - _pauseStartedTicks) >= PortalPauseTtlSeconds * System.TimeSpan.TicksPerSecond;
        }

        private bool TryRecordAutoPause(long nowUtcTicks)
        {
            long windowTicks = System.TimeSpan.TicksPerHour;
            while (_autoPauseHistory.Count > 0 && (nowUtcTicks - _autoPauseHistory.Peek()) > windowTicks)
                _autoPauseHistory.Dequeue();
            if (_autoPauseHistory.Count >= MaxAutoPausesPerHour) return false;
            _autoPauseHistory.Enqueue(nowUtcTicks);
            _pauseStartedTicks = nowUtcTicks;
            return true;
        }

        /// <summary>
        /// While filtering is PAUSED (captive portal / no internet), a network change must
        /// NOT re-apply settings (which would put filtering right back and yank the portal
        /// login page away) - the periodic probe owns recovery.
        /// </summary>
        public bool ShouldHandleInterfaceChange(bool filterActive)
        {
            return filterActive && !_filteringPaused;
        }

        public bool ShouldCheckDnsTamper(bool filterActive, bool hasInterfaceChanges)
        {
            return filterActive && !hasInterfaceChanges && !_filteringPaused;
        }
    }
}
