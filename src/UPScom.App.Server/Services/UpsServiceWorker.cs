/*
 * Hosted background worker that runs the UPS controller for the lifetime of the host: it starts
 * the controller when the host executes its services and stops it when the host shuts down.
 */
using UPScom.Lib.Controllers.Ups;

namespace UPScom.App.Server.Services
{
    public class UpsServiceWorker : BackgroundService
    {
        private readonly IUpsController _upsCtrl;
        private readonly IDashboardUpdateService _dashUpdateService;
        private readonly ILogger<UpsServiceWorker> _logger;

        public UpsServiceWorker(IUpsController ups, IDashboardUpdateService dash, ILogger<UpsServiceWorker> logger)
        {
            _upsCtrl = ups;
            _dashUpdateService = dash;
            _logger = logger;
        }

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("UPS Service Worker is starting");
            return base.StartAsync(cancellationToken);
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("UPS Service Worker is stopping");
            // Stops the controller before base.StopAsync cancels the stopping token and waits for
            // ExecuteAsync to finish.
            _upsCtrl.Stop();
            return base.StopAsync(cancellationToken);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("UPS Service Worker started successfully");

            // Start runs on the thread pool so a blocking call does not hold up host startup; the
            // token only keeps the task from starting if already cancelled and does not interrupt
            // a running Start.
            try
            {
                // Task.Run ensures ups.Start() doesn't block the async flow
                await Task.Run(() => _upsCtrl.Start(), stoppingToken);

                _logger.LogInformation("UPS Controller started successfully");
            }
            catch (OperationCanceledException)
            {
                // Reached when shutdown began before Start ran, or when Start throws a
                // cancellation; not rethrown.
                _logger.LogInformation("UPS Service Worker execution cancelled");
                // Don't rethrow - cancellation is expected during shutdown
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UPS Controller failed to start - attempting restart");

                // One retry only: Stop, then Start again; a second failure is rethrown so the host
                // sees the faulted worker.
                try
                {
                    // Stop and restart as fallback
                    _upsCtrl.Stop();
                    await Task.Run(() => _upsCtrl.Start(), stoppingToken);

                    _logger.LogInformation("UPS Controller restarted successfully after initial failure");
                }
                catch (Exception retryEx)
                {
                    _logger.LogCritical(retryEx, "UPS Controller failed to restart - service cannot continue");
                    throw; // Let the host handle the failure
                }
            }
        }
    }
}
