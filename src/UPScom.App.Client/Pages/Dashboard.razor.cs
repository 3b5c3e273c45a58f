/*
 * Runs the dashboard page at the site root, which mirrors live UPS readings pushed over a SignalR
 * hub connection into private fields that the markup renders. OnInitializedAsync builds the
 * connection, registers a full-snapshot handler and a partial-update handler, then starts it. Each
 * handler overwrites fields and calls StateHasChanged so the view re-renders. DisposeAsync closes
 * the connection when the component is torn down.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using System;
using System.Threading.Tasks;
using UPScom.Lib.Models.Bases;
using UPScom.Lib.Models.ViewModels;

namespace UPScom.App.Client.Pages
{
    [Route("/")]
    public partial class Dashboard : ComponentBase, IAsyncDisposable
    {
        #region Injected services

        /// <summary>
        /// Used here only to call the page's JavaScript setTitle function.
        /// </summary>
        [Inject]
        private IJSRuntime JSRuntime { get; set; }

        /// <summary>
        /// Resolves the relative hub path against the app's base address.
        /// </summary>
        [Inject]
        private NavigationManager NavigationManager{ get; set; }

        /// <summary>
        /// Stays null until OnInitializedAsync builds it, which is why DisposeAsync checks for
        /// null.
        /// </summary>
        private HubConnection? hubConnection;

        #endregion

        #region Data

        /// <summary>
        /// These fields hold what the page displays; each is null until a hub message fills it and
        /// is then replaced whole, never edited in place.
        /// </summary>
        private DeviceInfoViewModel? DeviceInfo;
        private UpsValue<UpsStatusFlags>? UpsFlags;
        private UpsValue<UpsiLedErrorCode>? LedErrorCode;
        private InputOutputViewModel? UpsInput;
        private InputOutputViewModel? UpsOutput;
        private BatteryViewModel? Battery;
        private UpsComConrollerViewModel upsComController;

        #endregion

        #region Lifecycle methods

        /// <summary>
        /// The firstRender flag is ignored, so the title is set again after every render.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await JSRuntime.InvokeVoidAsync("setTitle", "UPScom - Dashboard");
        }

        protected override async Task OnInitializedAsync()
        {
            hubConnection = new HubConnectionBuilder()
                .WithUrl(NavigationManager.ToAbsoluteUri("/BED45C18C2F1477387BE2C1C66FABFC3"))
                .Build();

            // The seven type arguments bind positionally, so their order must match the order in
            // which the server sends the "ReceiveAllValues" arguments.
            hubConnection.On<DeviceInfoViewModel, UpsValue<UpsStatusFlags>, UpsValue<UpsiLedErrorCode>, InputOutputViewModel, InputOutputViewModel, BatteryViewModel, UpsComConrollerViewModel>
                ("ReceiveAllValues", (info, flags, ledErrorCode, input, output, battery, upscomCtrl) =>
            {

                // A full snapshot replaces every field, so a null argument here clears that
                // section of the page.
                DeviceInfo = info;
                UpsFlags = flags;
                LedErrorCode = ledErrorCode;
                UpsInput = input;
                UpsOutput = output;
                Battery = battery;
                upsComController = upscomCtrl;

                StateHasChanged();
            });

            // In a partial update a null section means unchanged, not cleared. For example, an
            // update carrying only Battery replaces Battery, keeps the other six fields and
            // triggers one re-render.
            hubConnection.On<DashboardUpdateData>("ReceiveSelectiveUpdates", updateData =>
            {
                // Returns without touching any field or re-rendering when the update reports no
                // changes.
                if (!updateData.HasChanges)
                {
                    return;
                }

                // Collects all changes so the page re-renders at most once per message rather than
                // once per field.
                bool stateChanged = false;

                if (updateData.DeviceInfo != null)
                {
                    DeviceInfo = updateData.DeviceInfo;
                    stateChanged = true;
                }

                if (updateData.UpsFlags != null)
                {
                    UpsFlags = updateData.UpsFlags;
                    stateChanged = true;
                }

                if (updateData.LedErrorCode != null)
                {
                    LedErrorCode = updateData.LedErrorCode;
                    stateChanged = true;
                }

                if (updateData.Input != null)
                {
                    UpsInput = updateData.Input;
                    stateChanged = true;
                }

                if (updateData.Output != null)
                {
                    UpsOutput = updateData.Output;
                    stateChanged = true;
                }

                if (updateData.Battery != null)
                {
                    Battery = updateData.Battery;
                    stateChanged = true;
                }

                if (updateData.Controller != null)
                {
                    upsComController = updateData.Controller;
                    stateChanged = true;
                }

                if (stateChanged)
                {
                    StateHasChanged();
                }
            });

            // Both handlers are registered before the connection starts, so messages arriving
            // right after connecting are already handled.
            await hubConnection.StartAsync();
        }
        #endregion

        #region Public properties

        /// <summary>
        /// True only while the connection reports Connected; reconnecting or disconnected states
        /// read as false.
        /// </summary>
        public bool IsConnected => hubConnection.State == HubConnectionState.Connected;

        #endregion

        #region SignalR
        public async ValueTask DisposeAsync()
        {
            if (hubConnection != null)
            {
                await hubConnection.DisposeAsync();
            }
        }

        #endregion

        /// <summary>
        /// Fills every display field with fixed sample readings so the layout can be seen without a
        /// hub. Values follow the stated units, for example 24125 mV is 24.125 V and 2548 mA is
        /// 2.548 A.
        /// </summary>
        private void LoadDesignTimeData()
        {
            // Input Viewmodels
            UpsInput = new InputOutputViewModel()
            {
                Voltage = new UpsValue<ushort>() { Name = "Input Voltage", Unit = "mV", Value = 24125, Description = "Ich bin ein Tooltip" },
                Current = new UpsValue<ushort>() { Name = "Input Current", Unit = "mA", Value = 2548, Description = "Ich bin ein Tooltip" }
            };

            UpsOutput = new InputOutputViewModel()
            {
                Voltage = new UpsValue<ushort>() { Name = "Output Voltage", Unit = "mV", Value = 23948, Description = "Ich bin ein Tooltip" },
                Current = new UpsValue<ushort>() { Name = "Output Current", Unit = "mA", Value = 2015, Description = "Ich bin ein Tooltip" }
            };

            Battery = new BatteryViewModel()
            {
                Voltage = new UpsValue<ushort>() { Name = "Battery Voltage", Unit = "mV", Value = 13254, Description = "Ich bin ein Tooltip" },
                Current = new UpsValue<short>() { Name = "Battery Current", Unit = "mA", Value = 6125, Description = "Ich bin ein Tooltip" },
                Soc = new UpsValue<byte>() { Name = "State Of Charge", Unit = "%", Value = 2, Description = "Ich bin ein Tooltip" },
                Temperature = new UpsValue<short>() { Name = "Battery Temperature", Unit = "K", Value = 299, Description = "Ich bin ein Tooltip" }
            };

            DeviceInfo = new DeviceInfoViewModel()
            {
                Manufacturer = new UpsValue<string>() { Value = "Mirotec Elektronik GmbH" },
                DeviceModel = new UpsValue<string>() { Value = "UPSI-2406DP2" },
                FwVersion = new UpsValue<string>() { Value = "2.2.0R 23223233" },
                HwVersion = new UpsValue<string>() { Value = "11.0.2" },
                SerialNumber = new UpsValue<string>() { Value = "2101B060001" },
                CpuTemperature = new UpsValue<sbyte>() { Value = 41, Unit = "°C" },
                UpsCoreVersion = new UpsValue<string>() { Value = "1.1.23R 344532" }
                
            };

            // A default flags value with nothing set.
            UpsFlags = new UpsValue<UpsStatusFlags>();
        }
    }
}
