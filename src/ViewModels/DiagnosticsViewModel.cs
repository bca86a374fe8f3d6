/*
 * Backs the diagnostics screen: one command probes DNS over plain port 53 and over TLS on port
 * 853, and another copies the formatted results to the clipboard. Running a test first shows the
 * active DNS configuration and sets placeholder statuses, then awaits both probe sets together and
 * turns each first and second result into a one-line status. The private _isRunning flag is shared
 * with the run command's CanExecute, so a second run can't start while one is in flight.
 */
using System;
using System.Text;
using System.Windows;
using ObriDex.Helper;
using Prism.Commands;
using Prism.Mvvm;

namespace ObriDex.ViewModels
{
    public class DiagnosticsViewModel : BindableBase
    {
        private string _dnsConfigText = "";
        private string _plainPrimaryStatus = "";
        private string _plainSecondaryStatus = "";
        private string _dotPrimaryStatus = "";
        private string _dotSecondaryStatus = "";
        private Visibility _resultsVisibility = Visibility.Collapsed;
        /// <summary>
        /// This is a plain field rather than a bound property, so changes reach the command only
        /// through RaiseCanExecuteChanged.
        /// </summary>
        private bool _isRunning;

        public string DnsConfigText
        {
            get => _dnsConfigText;
            set => SetProperty(ref _dnsConfigText, value);
        }

        public string PlainPrimaryStatus
        {
            get => _plainPrimaryStatus;
            set => SetProperty(ref _plainPrimaryStatus, value);
        }

        public string PlainSecondaryStatus
        {
            get => _plainSecondaryStatus;
            set => SetProperty(ref _plainSecondaryStatus, value);
        }

        public string DotPrimaryStatus
        {
            get => _dotPrimaryStatus;
            set => SetProperty(ref _dotPrimaryStatus, value);
        }

        public string DotSecondaryStatus
        {
            get => _dotSecondaryStatus;
            set => SetProperty(ref _dotSecondaryStatus, value);
        }

        public Visibility ResultsVisibility
        {
            get => _resultsVisibility;
            set => SetProperty(ref _resultsVisibility, value);
        }

        public DelegateCommand RunDiagnosticsCommand { get; private set; }
        public DelegateCommand CopyResultsCommand { get; private set; }

        public DiagnosticsViewModel()
        {
            // The async lambda is fire-and-forget from the command's view; the predicate disables
            // the command while _isRunning is set.
            RunDiagnosticsCommand = new DelegateCommand(
                async () => await RunDiagnosticsAsync(),
                () => !_isRunning);

            CopyResultsCommand = new DelegateCommand(CopyResults);
        }

        private async System.Threading.Tasks.Task RunDiagnosticsAsync()
        {
            _isRunning = true;
            // Without this call the bound button keeps its old enabled state, because
            // DelegateCommand does not watch _isRunning.
            RunDiagnosticsCommand.RaiseCanExecuteChanged();

            // This call is outside the try, so its exception is not turned into a status line.
            DnsConfigText = DotDiagnostics.GetDnsConfigSummary();

            PlainPrimaryStatus = "Testing...";
            PlainSecondaryStatus = "";
            DotPrimaryStatus = "Testing...";
            DotSecondaryStatus = "";
            ResultsVisibility = Visibility.Visible;

            try
            {
                // Both probe sets start before either is awaited, so they run at the same time;
                // 3000 and 6 are passed through as given.
                var plainTask = DotDiagnostics.RunPlainDnsAsync(3000);
                var dotTask = DotDiagnostics.RunAsync(6);
                await System.Threading.Tasks.Task.WhenAll(plainTask, dotTask);

                // Reading Result here does not block, because WhenAll has already completed both
                // tasks.
                var plainResults = plainTask.Result;
                var dotResults = dotTask.Result;

                // Each result list must hold at least two entries; index 0 feeds the primary line
                // and index 1 the secondary line.
                PlainPrimaryStatus = FormatResult(plainResults[0]);
                PlainSecondaryStatus = FormatResult(plainResults[1]);
                DotPrimaryStatus = FormatResult(dotResults[0]);
                DotSecondaryStatus = FormatResult(dotResults[1]);
            }
            catch (Exception ex)
            {
                // Only the first status line carries the error text; the other three are cleared,
                // so stale results don't remain.
                PlainPrimaryStatus = "Test error: " + ex.Message;
                PlainSecondaryStatus = "";
                DotPrimaryStatus = "";
                DotSecondaryStatus = "";
            }
            finally
            {
                // Runs on success and failure alike, so the command is always enabled again.
                _isRunning = false;
                RunDiagnosticsCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Reads the backing fields directly, so it copies whatever the last run left, including
        /// empty strings before any run.
        /// </summary>
        private void CopyResults()
        {
            var sb = new StringBuilder();
            sb.AppendLine("TelviRel Diagnostic Results");
            sb.AppendLine("================================");
            sb.AppendLine();
            sb.AppendLine("Active DNS Configuration");
            sb.AppendLine(_dnsConfigText);
            sb.AppendLine();
            sb.AppendLine("Plain DNS (port 53)");
            sb.AppendLine(_plainPrimaryStatus);
            sb.AppendLine(_plainSecondaryStatus);
            sb.AppendLine();
            sb.AppendLine("DNS over TLS (port 853)");
            sb.AppendLine(_dotPrimaryStatus);
            sb.AppendLine(_dotSecondaryStatus);

            // Any exception from Clipboard.SetText is discarded, so copying never raises an error
            // to the user.
            try
            {
                Clipboard.SetText(sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Maps one probe result to a line; for example, Status OK, Label "Primary" and LatencyMs
        /// 42 give "✓  Primary (ip) — reachable (42 ms)", while any status not listed falls to the
        /// generic error arm.
        /// </summary>
        private static string FormatResult(DotDiagnostics.DotResult r) => r.Status switch
        {
            DotDiagnostics.DotStatus.OK       => $"✓  {r.Label} ({r.Ip}) — reachable ({r.LatencyMs} ms)",
            DotDiagnostics.DotStatus.Blocked  => $"✗  {r.Label} ({r.Ip}) — port blocked",
            DotDiagnostics.DotStatus.Timeout  => $"✗  {r.Label} ({r.Ip}) — timed out",
            DotDiagnostics.DotStatus.TlsError => $"✗  {r.Label} ({r.Ip}) — TLS handshake failed",
            _                                 => $"✗  {r.Label} ({r.Ip}) — error"
        };
    }
}
