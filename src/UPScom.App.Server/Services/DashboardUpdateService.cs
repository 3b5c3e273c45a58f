/*
 * Pushes UPS dashboard data to every connected SignalR client, sending only the sections that
 * changed. A timer is built and started in the constructor and fires every second, and each tick
 * runs one update cycle on the thread pool. The cycle reads the device sections and the
 * controller, then compares each one with a stored snapshot by serializing both to JSON. For each
 * difference it puts the live object into the update and stores a JSON round-trip copy as the new
 * snapshot. One broadcast goes out per cycle, and only when at least one section differed.
 */
using Microsoft.AspNetCore.SignalR;
using System.Timers;
using UPScom.App.Server.Hubs;
using UPScom.Lib.Controllers.Ups;
using UPScom.Lib.Models.Bases;
using UPScom.Lib.Models.ViewModels;

namespace UPScom.App.Server.Services
{
    /// <summary>
    /// Background service that periodically updates dashboard data
    /// </summary>
    public class DashboardUpdateService : IDashboardUpdateService
    {
        private readonly IUpsController _upsCtrl;
        private readonly IHubContext<DashboardHub, IDashboardHub> _hubContext;
        private readonly ILogger<DashboardUpdateService> _logger;
        /// <summary>
        /// Created with the field so the constructor can configure and start it;
        /// System.Timers.Timer raises Elapsed on thread-pool threads.
        /// </summary>
        private readonly System.Timers.Timer _timerDashboardUpdate = new System.Timers.Timer();

        // Store last sent values to detect changes
        private DeviceInfoViewModel? _lastDeviceInfo;
        /// <summary>
        /// Each _last field holds the copy last broadcast for one section; all start null, so the
        /// first cycle with a device sends every non-null section.
        /// </summary>
        private UpsValue<UpsStatusFlags>? _lastUpsFlags;
        private UpsValue<UpsiLedErrorCode>? _lastLedErrorCode;
        private InputOutputViewModel? _lastInput;
        private InputOutputViewModel? _lastOutput;
        private BatteryViewModel? _lastBattery;
        private UpsComConrollerViewModel? _lastController;

        /// <summary>
        /// DashboardUpdateService for UPS
        /// </summary>
        /// <param name="hubContext"></param>
        /// <param name="upsController"></param>
        /// <param name="logger"></param>
        public DashboardUpdateService(IHubContext<DashboardHub, IDashboardHub> hubContext,
                                      IUpsController upsController,
                                      ILogger<DashboardUpdateService> logger)
        {
            _hubContext = hubContext;
            _upsCtrl = upsController;
            _logger = logger;
            //
            _timerDashboardUpdate.Interval = 1000;
            _timerDashboardUpdate.AutoReset = true;
            _timerDashboardUpdate.Elapsed += _timerDashboardUpdate_Elapsed;
            // Ticks begin as soon as the container constructs this service; with AutoReset true
            // they repeat every 1000 ms until the timer is stopped.
            _timerDashboardUpdate.Start();
            _logger.LogInformation("Dashboard Update Service started with 1000ms interval");
        }

        public DashboardUpdateService GetInstance()
        {
            return this;
        }

        /// <summary>
        /// Timer Elapsed Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _timerDashboardUpdate_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Fire and forget the actual update logic
            _ = Task.Run(async () =>
            {
                // Nothing awaits this task, so exceptions must be caught and logged here; the
                // handler returns at once and the next tick fires on schedule however long this
                // cycle takes.
                try
                {
                    await HandleDashboardUpdateAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Dashboard update cycle failed");
                }
            });
        }

        private async Task HandleDashboardUpdateAsync()
        {
            var ups = _upsCtrl.GetInstance();
            // With no controller instance or no device, the cycle ends without broadcasting and
            // leaves the snapshots untouched, so comparison resumes from the last sent values once
            // the device is present.
            if (ups?.UpsDevice == null)
            {
                _logger.LogTrace("Dashboard update skipped - UPS device not available");
                return;
            }

            // Each property is read once so the same reference is compared, sent and cloned within
            // a section.
            var currentData = new
            {
                DeviceInfo = ups.UpsDevice.DeviceInfo,
                UpsFlags = ups.UpsDevice.UpsStatusFlags,
                LedErrorCode = ups.UpsDevice.LedErrorCode,
                Input = ups.UpsDevice.Input,
                Output = ups.UpsDevice.Output,
                Battery = ups.UpsDevice.Battery,
                Controller = ups.Controller
            };

            // Create update object and detect changes
            var updateData = new DashboardUpdateData();
            // Set by any section that differs; sections that match leave their updateData property
            // unassigned.
            bool hasAnyChanges = false;

            // Check each value for changes
            if (!AreEqual(_lastDeviceInfo, currentData.DeviceInfo))
            {
                updateData.DeviceInfo = currentData.DeviceInfo;
                // A copy is stored rather than the live reference: if the device reused and
                // mutated the same object, the next tick would compare it with itself, always
                // match, and never send a change.
                _lastDeviceInfo = CloneDeviceInfo(currentData.DeviceInfo);
                hasAnyChanges = true;
            }

            if (!AreEqual(_lastUpsFlags, currentData.UpsFlags))
            {
                updateData.UpsFlags = currentData.UpsFlags;
                _lastUpsFlags = CloneUpsFlags(currentData.UpsFlags);
                hasAnyChanges = true;
            }

            if (!AreEqual(_lastLedErrorCode, currentData.LedErrorCode))
            {
                updateData.LedErrorCode = currentData.LedErrorCode;
                _lastLedErrorCode = CloneLedErrorCode(currentData.LedErrorCode);
                hasAnyChanges = true;
            }

            if (!AreEqual(_lastInput, currentData.Input))
            {
                updateData.Input = currentData.Input;
                _lastInput = CloneInputOutput(currentData.Input);
                hasAnyChanges = true;
            }

            if (!AreEqual(_lastOutput, currentData.Output))
            {
                updateData.Output = currentData.Output;
                _lastOutput = CloneInputOutput(currentData.Output);
                hasAnyChanges = true;
            }

            if (!AreEqual(_lastBattery, currentData.Battery))
            {
                updateData.Battery = currentData.Battery;
                _lastBattery = CloneBattery(currentData.Battery);
                hasAnyChanges = true;
            }

            if (!AreEqual(_lastController, currentData.Controller))
            {
                updateData.Controller = currentData.Controller;
                _lastController = CloneController(currentData.Controller);
                hasAnyChanges = true;
            }

            // Send selective update if there are any changes
            if (hasAnyChanges)
            {
                updateData.HasChanges = true;

                // One message per cycle to all hub clients, carrying only the changed sections.
                await _hubContext.Clients.All.ReceiveSelectiveUpdates(updateData);

                _logger.LogTrace("Dashboard update broadcast sent to all clients");
            }
        }

        /// <summary>
        /// Null matches null and null never matches a value, so a section going from data to null,
        /// or from null to data, counts as a change.
        /// </summary>
        private bool AreEqual<T>(T? obj1, T? obj2) where T : class
        {
            if (obj1 == null && obj2 == null)
                return true;

            if (obj1 == null || obj2 == null)
                return false;

            // Uses default System.Text.Json options, so only public serializable properties take
            // part; members that are not serialized never affect the result.
            var json1 = System.Text.Json.JsonSerializer.Serialize(obj1);
            var json2 = System.Text.Json.JsonSerializer.Serialize(obj2);

            return json1 == json2;
        }

        /// <summary>
        /// Each Clone method makes a detached copy by serializing and deserializing, so the copy
        /// holds exactly the state AreEqual compares; null input returns null.
        /// </summary>
        private DeviceInfoViewModel? CloneDeviceInfo(DeviceInfoViewModel? original)
        {
            if (original == null) return null;
            var json = System.Text.Json.JsonSerializer.Serialize(original);
            return System.Text.Json.JsonSerializer.Deserialize<DeviceInfoViewModel>(json);
        }

        private UpsValue<UpsStatusFlags>? CloneUpsFlags(UpsValue<UpsStatusFlags>? original)
        {
            if (original == null) return null;
            var json = System.Text.Json.JsonSerializer.Serialize(original);
            return System.Text.Json.JsonSerializer.Deserialize<UpsValue<UpsStatusFlags>>(json);
        }

        private UpsValue<UpsiLedErrorCode>? CloneLedErrorCode(UpsValue<UpsiLedErrorCode>? original)
        {
            if (original == null) return null;
            var json = System.Text.Json.JsonSerializer.Serialize(original);
            return System.Text.Json.JsonSerializer.Deserialize<UpsValue<UpsiLedErrorCode>>(json);
        }

        private InputOutputViewModel? CloneInputOutput(InputOutputViewModel? original)
        {
            if (original == null) return null;
            var json = System.Text.Json.JsonSerializer.Serialize(original);
            return System.Text.Json.JsonSerializer.Deserialize<InputOutputViewModel>(json);
        }

        private BatteryViewModel? CloneBattery(BatteryViewModel? original)
        {
            if (original == null) return null;
            var json = System.Text.Json.JsonSerializer.Serialize(original);
            return System.Text.Json.JsonSerializer.Deserialize<BatteryViewModel>(json);
        }

        private UpsComConrollerViewModel? CloneController(UpsComConrollerViewModel? original)
        {
            if (original == null) return null;
            var json = System.Text.Json.JsonSerializer.Serialize(original);
            return System.Text.Json.JsonSerializer.Deserialize<UpsComConrollerViewModel>(json);
        }
    }
}
