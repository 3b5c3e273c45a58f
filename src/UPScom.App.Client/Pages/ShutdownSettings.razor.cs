/*
 * Renders the shutdown settings page and keeps it in sync with the server over a SignalR hub. On
 * initialization the page connects to the hub, registers a handler for the full ShutdownOs
 * settings object, then asks the server to send it; until that arrives, only a spinner is shown.
 * After the settings arrive, BuildRenderTree draws four cards (shutdown by time, by state of
 * charge, forced shutdown, run program). The shared OpenCard/CloseCard pair wraps each card. Every
 * input writes into the shared Shutdown object on input. On change, the whole object is sent back
 * to the hub.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using UPScom.App.Client.Shared;
using UPScom.Lib.Configuration;
using UPScom.Lib.Models.Bases;
using UPScom.Lib.Models.OsShutdown;
using Microsoft.AspNetCore.SignalR.Client;

namespace UPScom.App.Client.Pages;

[Route("/shutdownsettings")]
public class ShutdownSettings : ComponentBase, IAsyncDisposable
{
    #region Dependency Inject Framework
    [Inject]
    private IJSRuntime JSRuntime { get; set; }

    [Inject]
    private NavigationManager NavigationManager { get; set; }
    #endregion

    private const string CardStyle = "width: auto; min-width: 240px; border: none; border-top: solid; border-top-color: #E57900; border-top-width: 25px ";
    private const string CardHeaderStyle = "opacity: 1.0; background: #DDDDDD; border: none; border-top-left-radius: 0; border-top-right-radius: 0 ";
    private const string CardBodyStyle = "background: #B8B8B8;";
    private const string HelpIcon = "<image src=\"/images/svg/1/question-circle.svg\" alt=\"Help\" aria-hidden=\"true\" style=\" margin-top:-15px; margin-left:3px\"></image>";

    /// <summary>
    /// Created in OnInitializedAsync; every send and the receive handler go through this
    /// connection.
    /// </summary>
    private HubConnection? hubConnection;
    /// <summary>
    /// Stays null until the hub first delivers the settings; BuildRenderTree shows the spinner
    /// while it is null.
    /// </summary>
    private ShutdownOs? Shutdown;

    /// <summary>
    /// These shortcuts use the null-forgiving operator because the card renderers that read them
    /// are only reached from the non-null branch of BuildRenderTree.
    /// </summary>
    private UpsValue<uint> TimeValue => Shutdown!.ShutdownByTime;
    private UpsValue<byte> SocValue => Shutdown!.ShutdownBySOC;
    private UpsValue<ProcessInfoObjekt> ProgramValue => Shutdown!.RunProgram;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddMarkupContent(1, "<h1>Shutdown Settings</h1>\r\n    ");
        builder.AddMarkupContent(2, "<p>Configuration of the Operating System shutdown function when in battery mode.</p>");
        // The settings object arrives asynchronously from the hub, so the first renders usually
        // take this branch.
        if (Shutdown == null)
        {
            builder.AddMarkupContent(3, "<div class=\"spinner\"></div>");
        }
        else
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "d-block row row-cols-1 row-cols-lg-1 g-4 g-lg-5");

            // Each card sits in its own region so the card helpers can reuse sequence numbers 0 to
            // 31 and 40 upward without clashing with each other or with this method.
            builder.OpenRegion(6);
            RenderTimeCard(builder);
            builder.CloseRegion();

            builder.OpenRegion(7);
            RenderSocCard(builder);
            builder.CloseRegion();

            builder.OpenRegion(8);
            RenderForceShutdownCard(builder);
            builder.CloseRegion();

            builder.OpenRegion(9);
            RenderProgramCard(builder);
            builder.CloseRegion();

            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderTimeCard(RenderTreeBuilder builder)
    {
        // OpenCard uses sequence numbers 0 to 31 inside the region, so the card body below starts
        // at 40.
        OpenCard(builder, TimeValue.Name, TimeValue.Description, Shutdown!.ShutdownByTime.IsEnabled,
            (bool value) => { Shutdown!.ShutdownByTime.IsEnabled = value; });

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "card-body");
        builder.AddAttribute(42, "style", CardBodyStyle);
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "justify-content-center align-items-center row");

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "pt-4 pt-md-0 col-12 col-xl-8 order-3 order-xl-0");
        builder.OpenElement(47, "input");
        builder.AddAttribute(48, "type", "range");
        builder.AddAttribute(49, "class", "form-range");
        builder.AddAttribute(50, "id", "valueSlider");
        // The range is seconds of the day, 1 to 86399 (23:59:59); for example a value of 3600
        // corresponds to 01:00:00 in the picker.
        builder.AddAttribute(51, "min", "1");
        builder.AddAttribute(52, "max", "86399");
        // The change event fires after the input event's binder has already written the new value
        // into Shutdown, so the object sent to the hub holds the current slider position.
        builder.AddAttribute(53, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ShutdownSettingsChanged));
        builder.AddAttribute(54, "step", "1");
        builder.AddAttribute(55, "disabled", !Shutdown!.ShutdownByTime.IsEnabled);
        builder.AddAttribute(56, "style", "width:100%; color:green");
        builder.AddAttribute(57, "value", BindConverter.FormatValue<uint>(TimeValue.Value));
        // Binds while dragging: each input event stores the parsed uint into TimeValue.Value, and
        // SetUpdatesAttributeName tells the renderer this handler updates "value".
        builder.AddAttribute(58, "oninput", EventCallback.Factory.CreateBinder<uint>(this,
            (uint value) => { TimeValue.Value = value; }, TimeValue.Value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "d-flex justify-content-end justify-content-xl-center col-12 col-xl-4 order-xl-1");
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "input-group");
        builder.AddAttribute(63, "style", "max-width:250px");
        // The picker edits the same TimeValue.Value as the slider, through the
        // SecondOfDay/SecondOfDayChanged pair, and receives the same save callback under the name
        // onchange.
        builder.OpenComponent<TimePicker24h>(64);
        builder.AddComponentParameter(65, "IsDisabled", !Shutdown!.ShutdownByTime.IsEnabled);
        builder.AddComponentParameter(66, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ShutdownSettingsChanged));
        builder.AddComponentParameter(67, "SecondOfDay", TimeValue.Value);
        builder.AddComponentParameter(68, "SecondOfDayChanged", EventCallback.Factory.Create<uint>(this,
            (uint value) => { TimeValue.Value = value; }));
        builder.CloseComponent();
        builder.AddMarkupContent(69, "<span class=\"input-group-text\">hh:mm:ss</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        CloseCard(builder);
    }

    private void RenderSocCard(RenderTreeBuilder builder)
    {
        OpenCard(builder, SocValue.Name, SocValue.Description, Shutdown!.ShutdownBySOC.IsEnabled,
            (bool value) => { Shutdown!.ShutdownBySOC.IsEnabled = value; });

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "card-body");
        builder.AddAttribute(42, "style", CardBodyStyle);
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "justify-content-center align-items-center row");

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "pt-4 pt-md-0 col-12 col-xl-8 order-3 order-xl-0");
        builder.OpenElement(47, "input");
        builder.AddAttribute(48, "type", "range");
        builder.AddAttribute(49, "class", "form-range");
        builder.AddAttribute(50, "id", "valueSlider");
        builder.AddAttribute(51, "min", "1");
        // State of charge is kept as a byte, limited here to 1 to 100 to match a percentage scale.
        builder.AddAttribute(52, "max", "100");
        builder.AddAttribute(53, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ShutdownSettingsChanged));
        builder.AddAttribute(54, "step", "1");
        builder.AddAttribute(55, "disabled", !Shutdown!.ShutdownBySOC.IsEnabled);
        builder.AddAttribute(56, "style", "width:100%; color:green");
        builder.AddAttribute(57, "value", BindConverter.FormatValue<byte>(SocValue.Value));
        builder.AddAttribute(58, "oninput", EventCallback.Factory.CreateBinder<byte>(this,
            (byte value) => { SocValue.Value = value; }, SocValue.Value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "d-flex justify-content-end justify-content-xl-center col-12 col-xl-4 order-xl-1");
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "input-group");
        builder.AddAttribute(63, "style", "max-width:150px");
        builder.OpenElement(64, "input");
        builder.AddAttribute(65, "class", "form-control");
        builder.AddAttribute(66, "type", "number");
        builder.AddAttribute(67, "min", "1");
        builder.AddAttribute(68, "max", "100");
        builder.AddAttribute(69, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ShutdownSettingsChanged));
        builder.AddAttribute(70, "step", "1");
        builder.AddAttribute(71, "disabled", !Shutdown!.ShutdownBySOC.IsEnabled);
        builder.AddAttribute(72, "style", "text-align:center");
        // The number box formats and parses with the invariant culture, while the slider above
        // uses the default culture of BindConverter.
        builder.AddAttribute(73, "value", BindConverter.FormatValue<byte>(SocValue.Value, CultureInfo.InvariantCulture));
        builder.AddAttribute(74, "oninput", EventCallback.Factory.CreateBinder<byte>(this,
            (byte value) => { SocValue.Value = value; }, SocValue.Value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(75, "span");
        builder.AddAttribute(76, "class", "input-group-text");
        // The unit text comes from the model rather than being fixed in markup.
        builder.AddContent(77, SocValue.Unit);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        CloseCard(builder);
    }

    private void RenderForceShutdownCard(RenderTreeBuilder builder)
    {
        // This card has only the header switch and no body; the switch toggles ForceShutdown.Value
        // itself instead of an IsEnabled flag.
        OpenCard(builder, Shutdown!.ForceShutdown.Name, Shutdown!.ForceShutdown.Description, Shutdown!.ForceShutdown.Value,
            (bool value) => { Shutdown!.ForceShutdown.Value = value; });
        CloseCard(builder);
    }

    private void RenderProgramCard(RenderTreeBuilder builder)
    {
        OpenCard(builder, ProgramValue.Name, ProgramValue.Description, Shutdown!.RunProgram.IsEnabled,
            (bool value) => { Shutdown!.RunProgram.IsEnabled = value; });

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "card-body");
        builder.AddAttribute(42, "style", CardBodyStyle);

        // RenderTextField uses sequence numbers 0 to 12, so each field gets its own region to keep
        // them apart.
        builder.OpenRegion(43);
        // The placeholder is only a hint shown when empty; the actual value comes from
        // ProgramValue.Value and may be null.
        RenderTextField(builder, "CommandBox", "cmd.exe", "Program Name", ProgramValue.Value.ProgramName,
            (string? value) => { ProgramValue.Value.ProgramName = value; });
        builder.CloseRegion();

        builder.OpenRegion(44);
        RenderTextField(builder, "ArgumentBox", "/c script.bat", "Program Arguments", ProgramValue.Value.Arguments,
            (string? value) => { ProgramValue.Value.Arguments = value; });
        builder.CloseRegion();

        builder.OpenRegion(45);
        RenderTextField(builder, "WorkingDirectoryBox", ".", "Working Directory", ProgramValue.Value.WorkingDirectory,
            (string? value) => { ProgramValue.Value.WorkingDirectory = value; });
        builder.CloseRegion();

        builder.CloseElement();

        CloseCard(builder);
    }

    /// <summary>
    /// Leaves the outer column div and the card div open so the caller can add a body; CloseCard
    /// must be called afterwards to close exactly those two elements.
    /// </summary>
    private void OpenCard(RenderTreeBuilder builder, string name, string description, bool isEnabled, Action<bool> setEnabled)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-md-flex card shadow");
        builder.AddAttribute(4, "style", CardStyle);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "card-header");
        builder.AddAttribute(7, "style", CardHeaderStyle);
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "justify-content-start align-items-center row");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "col-9");
        builder.OpenElement(12, "label");
        builder.AddAttribute(13, "class", "form-label");
        builder.AddAttribute(14, "style", "width:stretch");
        builder.OpenElement(15, "strong");
        builder.AddContent(16, name);
        builder.CloseElement();
        builder.OpenComponent<Tooltip>(17);
        builder.AddComponentParameter(18, "Text", description);
        // The help icon is rendered through a nested fragment with its own builder, so its
        // sequence number 20 does not collide with this method's numbers.
        builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(helpBuilder => helpBuilder.AddMarkupContent(20, HelpIcon)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "d-flex justify-content-end align-items-center col-3");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "form-check form-switch");
        builder.OpenElement(25, "input");
        builder.AddAttribute(26, "class", "form-check-input");
        builder.AddAttribute(27, "type", "checkbox");
        // Like the value inputs, the switch saves on change after the input binder has already
        // stored the new state through setEnabled.
        builder.AddAttribute(28, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ShutdownSettingsChanged));
        builder.AddAttribute(29, "style", "width:50px; height:25px");
        builder.AddAttribute(30, "checked", BindConverter.FormatValue(isEnabled));
        // The binder calls setEnabled with the parsed checkbox state, and the renderer tracks the
        // "checked" attribute for it.
        builder.AddAttribute(31, "oninput", EventCallback.Factory.CreateBinder(this, setEnabled, isEnabled));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Closes the card div and the column div left open by OpenCard, in that order.
    /// </summary>
    private static void CloseCard(RenderTreeBuilder builder)
    {
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders a floating-label text box bound to a nullable string. The label follows the input in
    /// markup and is linked to it by the shared id.
    /// </summary>
    private void RenderTextField(RenderTreeBuilder builder, string id, string placeholder, string label, string? value, Action<string?> setValue)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-floating mb-3");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "text");
        builder.AddAttribute(4, "class", "form-control");
        builder.AddAttribute(5, "id", id);
        builder.AddAttribute(6, "placeholder", placeholder);
        builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ShutdownSettingsChanged));
        builder.AddAttribute(8, "value", BindConverter.FormatValue(value));
        // Writes every keystroke into the model through setValue; the change event then sends the
        // whole Shutdown object to the hub.
        builder.AddAttribute(9, "oninput", EventCallback.Factory.CreateBinder(this, setValue, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(10, "label");
        builder.AddAttribute(11, "for", id);
        builder.AddContent(12, label);
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after every render, not just the first, so the browser title is set again each time
        // the page redraws.
        await JSRuntime.InvokeVoidAsync("setTitle", "UPScom - Shutdown Settings");
    }

    protected override async Task OnInitializedAsync()
    {
        // Builds an absolute hub URL from the app's base address so the client connects to the
        // server that served it.
        hubConnection = new HubConnectionBuilder()
            .WithUrl(NavigationManager.ToAbsoluteUri("/2CBF23D557DF4CC9914315102717E98E"))
            .Build();

        // The handler is registered before StartAsync and before the request is sent, so the reply
        // to SendShutdownSettings cannot arrive unhandled.
        hubConnection.On<ShutdownOs>("ReceiveAllShutdownSettings", (Shutdown) =>
        {
            // The lambda parameter shadows the property, so the assignment goes through this;
            // StateHasChanged is needed because this update does not come from a UI event and
            // would not trigger a re-render on its own.
            this.Shutdown = Shutdown;
            StateHasChanged();
        });

        await hubConnection.StartAsync();
        // Asks the server to push the settings; the response comes back through the
        // ReceiveAllShutdownSettings handler, not as a return value.
        await hubConnection.SendAsync("SendShutdownSettings");
    }

    public bool IsConnected =>
        hubConnection.State == HubConnectionState.Connected;

    public async ValueTask DisposeAsync()
    {
        // The connection is null if the component is disposed before initialization created it.
        if (hubConnection is not null)
        {
            await hubConnection.DisposeAsync();
        }
    }

    private async Task ShutdownSettingsChanged(ChangeEventArgs e)
    {
        // Sends the complete settings object rather than the changed field, so the server always
        // receives every card's current values together.
        await hubConnection.SendAsync("ShutdownSettingsChanged", Shutdown);
    }

    private DateTime shutdownTime
    {
        get
        {
            TimeSpan ts = TimeSpan.FromSeconds(Shutdown.ShutdownByTime.Value);
            return DateTime.MinValue + ts;
        }
        set
        {
            Shutdown.ShutdownByTime.Value = Convert.ToUInt32(value.TimeOfDay.TotalSeconds);
        }
    }

    private void LoadDesignTimeData()
    {
        Shutdown = new ShutdownOs();
    }

}
