using Microsoft.AspNetCore.SignalR;
using System.Timers;
using System.Text.Json;
using UPScom.Lib.Controllers.Ups;
using UPScom.Lib.Models.ViewModels;
using UPScom.App.Server.Hubs;

namespace UPScom.App.Server.Services
{
    /// <summary>
    /// Background service that periodically updates UPS settings and broadcasts to all clients
    /// </summary>
    public class UpsSettingsUpdateService: IUpsSettingsUpdateService
    {
        /// <summary>
        /// Every 2 seconds, compares parameters and controller state with the last broadcast. If
        /// either changed, both go to all BroadcastSettingsHub clients.
        /// </summary>
        private readonly IUpsController _upsCtrl;
        private readonly IHubContext<BroadcastSettingsHub, IBroadcastSettings> _hubContext;
        private readonly ILogger<UpsSettingsUpdateService> _logger;
        private readonly System.Timers.Timer _timerSettingsUpdate = new System.Timers.Timer();

        // Store last sent values to detect changes
        private ParameterVieModel? _lastParameters;
        private UpsComConrollerViewModel? _lastController;

        /// <summary>
        /// UpsSettingsUpdateService Constructor
        /// </summary>
        /// <param name="hubContext"></param>
        /// <param name="upsController"></param>
        /// <param name="logger"></param>
        public UpsSettingsUpdateService(IHubContext<BroadcastSettingsHub, IBroadcastSettings> hubContext,
                                        IUpsController upsController,
                                        ILogger<UpsSettingsUpdateService> logger)
        {
            _hubContext = hubContext;
            _upsCtrl = upsController;
            _logger = logger;

            _timerSettingsUpdate.Interval = 2000; // 2 seconds
            _timerSettingsUpdate.AutoReset = true;
            _timerSettingsUpdate.Elapsed += _timerSettingsUpdate_Elapsed;
            // Starts on construction. Program.cs resolves this singleton right after Build, so the
            // timer runs.
            _timerSettingsUpdate.Start();
            _logger.LogInformation("UPS Settings Update Service started with 2000ms interval");
        }

        /// <summary>
        /// Get Instance
        /// </summary>
        /// <returns></returns>
        public UpsSettingsUpdateService GetInstance()
        {
            return this;
        }

        /// <summary>
        /// Timer Elapsed Event
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _timerSettingsUpdate_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Fire and forget the actual update logic
            _ = Task.Run(async () =>
            {
                // Nothing awaits this task, so its exceptions are logged here.
                try
                {
                    await HandleSettingsUpdateAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "UPS settings update cycle failed");
                }
            });
        }

        /// <summary>
        /// Handle Settings Update Async Logic
        /// </summary>
        /// <returns></returns>
        private async Task HandleSettingsUpdateAsync()
        {
            var ups = _upsCtrl.GetInstance();
            // With no device, no broadcast is made and the stored values stay as they were.
            if (ups?.UpsDevice == null)
            {
                _logger.LogTrace("UPS settings update skipped - UPS device not available");
                return;
            }

            // Get current values
            var currentData = new
            {
                Parameters = ups.UpsDevice.Parameter,
                Controller = ups.Controller
            };

            // Check if any value has changed
            var hasChanges = false;

            if (!AreEqual(_lastParameters, currentData.Parameters))
            {
                // A copy is kept so that later in-place changes to the live object still show as a
                // difference.
                _lastParameters = CloneParameters(currentData.Parameters);
                hasChanges = true;
            }

            if (!AreEqual(_lastController, currentData.Controller))
            {
                _lastController = CloneController(currentData.Controller);
                hasChanges = true;
            }

            // Only broadcast if there are changes
            if (hasChanges)
            {
                // Both sections go out together even when only one changed. Unlike the dashboard,
                // there is no selective update.
                await _hubContext.Clients.All.ReceiveAllParamaters(currentData.Parameters, currentData.Controller);
                _logger.LogTrace("UPS settings update broadcast sent to all clients");
            }
        }

        /// <summary>
        /// Simple object comparison using JSON serialization
        /// 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj1"></param>
        /// <param name="obj2"></param>
        /// <returns></returns>
        private bool AreEqual<T>(T? obj1, T? obj2) where T : class
        {
            // Two nulls are equal and one null is different. Otherwise values are compared by
            // their JSON under default options, using the declared type T.
            if (obj1 == null && obj2 == null)
                return true;

            if (obj1 == null || obj2 == null)
                return false;

            var json1 = JsonSerializer.Serialize(obj1);
            var json2 = JsonSerializer.Serialize(obj2);

            return json1 == json2;
        }

        /// <summary>
        /// Simple deep copy using JSON serialization
        /// 
        /// </summary>
        /// <param name="original"></param>
        /// <returns></returns>
        private ParameterVieModel? CloneParameters(ParameterVieModel? original)
        {
            // JSON round trip: members the serializer skips are lost in the copy.
            if (original == null) return null;

            var json = JsonSerializer.Serialize(original);
            return JsonSerializer.Deserialize<ParameterVieModel>(json);
        }

        /// <summary>
        /// Simple deep copy using JSON serialization
        /// 
        /// </summary>
        /// <param name="original"></param>
        /// <returns></returns>
        private UpsComConrollerViewModel? CloneController(UpsComConrollerViewModel? original)
        {
            if (original == null) return null;

            var json = JsonSerializer.Serialize(original);
            return JsonSerializer.Deserialize<UpsComConrollerViewModel>(json);
        }
    }
}
