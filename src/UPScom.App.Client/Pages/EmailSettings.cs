/*
 * Renders a hand-built Blazor form for e-mail notification settings and keeps it in step with the
 * server over a SignalR hub. On initialization the page opens a hub connection, registers a
 * handler for the settings message, starts the connection and asks for the current settings. Until
 * they arrive the page shows a spinner, after which the handler stores the received MimeSmtpEmail
 * and re-renders. Each field's oninput writes the converted value into that shared object through
 * a setter lambda, and its onchange sends the whole object back through the hub. The helpers wrap
 * their output in regions so their own sequence numbers start at zero without clashing.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using UPScom.App.Client.Shared;
using UPScom.Lib.Models.Bases;
using UPScom.Lib.Models.Email;

namespace UPScom.App.Client.Pages
{
    [Route("/emailsettings")]
    public class EmailSettings : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Fixes the caption column of each switch row to 280px so the switches line up in one
        /// column.
        /// </summary>
        private const string CaptionStyle = "min-width:280px; max-width:280px";
        /// <summary>
        /// Icon shown as the child content of each row's Tooltip.
        /// </summary>
        private const string HelpIconMarkup = "<image src=\"/images/svg/1/question-circle.svg\" alt=\"Help\" aria-hidden=\"true\" style=\" margin-top:-15px; margin-left:3px\"></image>";

        [Inject]
        private IJSRuntime JSRuntime { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        /// <summary>
        /// Created in OnInitializedAsync and disposed in DisposeAsync.
        /// </summary>
        private HubConnection? hubConnection;
        /// <summary>
        /// Stays null until the hub delivers settings, and rendering checks it to choose between
        /// the spinner and the form. Every setter lambda mutates this one instance, and
        /// OnEmailSettingsChanged sends it as a whole.
        /// </summary>
        private MimeSmtpEmail Email;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h1></h1>\r\n");
            builder.OpenElement(1, "div");
            builder.AddMarkupContent(2, "<h1>E-Mail Settings</h1>\r\n    ");
            builder.AddMarkupContent(3, "<p>Configuration of e-mail notification for various events.</p>");

            if (Email is null)
            {
                builder.AddMarkupContent(4, "<div class=\"spinner\"></div>");
            }
            else
            {
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "card shadow p-3");
                builder.AddAttribute(7, "style", "background: #DDDDDD; border: none; border-top: solid; border-top-color: #E57900; border-top-width: 25px ");

                // The sequence passed here numbers the region opened by the helper, so each call
                // site needs its own constant.
                BuildFloatingInput(builder, 8, "form-floating mb-3", "text", "senderName", "Firstname Lastname", "Sender Name",
                    Email.SenderName.Value, value => Email.SenderName.Value = value, null);

                BuildFloatingInput(builder, 9, "form-floating mb-3", "email", "senderEmail", "sender@example.com", "Sender Email Address",
                    Email.SenderAddress.Value, value => Email.SenderAddress.Value = value, null);

                BuildFloatingInput(builder, 10, "form-floating mb-3", "email", "receiverEmail", "receiver@example.com", "Receiver Email Address",
                    Email.ReceiverAddress.Value, value => Email.ReceiverAddress.Value = value, null);

                // Switch only builds a fragment, and BuildSwitchRow renders it inside the row's
                // control column.
                BuildSwitchRow(builder, 11, "Use SSL-Email", Email.SmtpSslMail.Description, CaptionStyle,
                    Switch("smtpSSL", Email.SmtpSslMail.Value, value => Email.SmtpSslMail.Value = value));

                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "row g-3 mb-3");
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "col-md-9");
                BuildFloatingInput(builder, 16, "form-floating", "text", "smtpServer", "emailserver.example.com", "SMTP Server",
                    Email.SmtpServer.Value, value => Email.SmtpServer.Value = value, null);
                builder.CloseElement();
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "col-md-3");
                // InvariantCulture keeps the port's text form independent of the user's culture.
                // Min and max are HTML attributes only, limiting the browser's spinner and
                // validation.
                BuildFloatingInput(builder, 19, "form-floating", "number", "smtpPort", "25", "SMTP Port",
                    Email.SmtpPort.Value, value => Email.SmtpPort.Value = value, CultureInfo.InvariantCulture, "1", "65535");
                builder.CloseElement();
                builder.CloseElement();

                BuildFloatingInput(builder, 20, "form-floating mb-3", "text", "smtpUsername", "Login Username", "SMTP Login Name",
                    Email.SmtpUserName.Value, value => Email.SmtpUserName.Value = value, null);

                BuildFloatingInput(builder, 21, "form-floating mb-3", "password", "smtpPassword", "secretkey", "SMTP Login Password",
                    Email.SmtpUserPassword.Value, value => Email.SmtpUserPassword.Value = value, null);

                BuildSwitchRow(builder, 22, "Email When Power Fail", Email.MailOnPowerFail.Description, CaptionStyle + ";",
                    Switch("mailPowerFail", Email.MailOnPowerFail.Value, value => Email.MailOnPowerFail.Value = value));

                BuildSwitchRow(builder, 23, "Email When OS Shutdown", Email.MailOnShutdown.Description, CaptionStyle,
                    Switch("mailOsShutdown", Email.MailOnShutdown.Value, value => Email.MailOnShutdown.Value = value));

                BuildSwitchRow(builder, 24, "Email When Battery Fail", Email.MailOnBatteryFail.Description, CaptionStyle,
                    Switch("mailBattFail", Email.MailOnBatteryFail.Value, value => Email.MailOnBatteryFail.Value = value));

                BuildSwitchRow(builder, 25, "Email When Connection Lost", Email.MailOnConnectionFail.Description, CaptionStyle,
                    Switch("mailConLoss", Email.MailOnConnectionFail.Value, value => Email.MailOnConnectionFail.Value = value));

                // The battery-low row combines two settings: the switch binds IsEnabled, while the
                // number box binds the threshold Value, shown with its Unit as label.
                var batteryLow = Email.MailOnBatteryLow;
                BuildSwitchRow(builder, 26, "Email When Battery Low", batteryLow.Description, CaptionStyle, lowBuilder =>
                {
                    lowBuilder.OpenElement(0, "div");
                    lowBuilder.AddAttribute(1, "class", "d-inline-flex justify-content-start align-items-center");
                    lowBuilder.AddContent(2, Switch("mailBattLow", Email.MailOnBatteryLow.IsEnabled, value => Email.MailOnBatteryLow.IsEnabled = value));
                    lowBuilder.OpenElement(3, "input");
                    lowBuilder.AddAttribute(4, "class", "form-control mx-2 col");
                    lowBuilder.AddAttribute(5, "type", "number");
                    lowBuilder.AddAttribute(6, "min", "1");
                    lowBuilder.AddAttribute(7, "max", "99");
                    lowBuilder.AddAttribute(8, "style", "min-width:50px");
                    lowBuilder.AddAttribute(9, "id", "batLowVal");
                    lowBuilder.AddAttribute(10, "placeholder", "40");
                    // AddBinding writes sequences 30 to 32, which sit between the input's
                    // attributes (0 to 10) and the label (40), so sequence numbers keep increasing
                    // within this fragment.
                    AddBinding(lowBuilder, "value", batteryLow.Value,
                        value => Email.MailOnBatteryLow.Value = value, CultureInfo.InvariantCulture);
                    lowBuilder.CloseElement();
                    lowBuilder.OpenElement(40, "label");
                    lowBuilder.AddAttribute(41, "class", "mx-2 col");
                    lowBuilder.AddAttribute(42, "for", "batLowVal");
                    lowBuilder.AddContent(43, batteryLow.Unit);
                    lowBuilder.CloseElement();
                    lowBuilder.CloseElement();
                });

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Renders a Bootstrap floating-label input with two-way binding. The value is formatted
        /// with culture for display, and typed text is converted back to T and passed to setValue.
        /// </summary>
        private void BuildFloatingInput<T>(RenderTreeBuilder builder, int sequence, string containerClass, string type, string id,
            string placeholder, string label, T value, Action<T> setValue, CultureInfo culture, string min = null, string max = null)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", containerClass);
            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "type", type);
            // When min or max is null, Blazor omits the attribute, so only the port input gets
            // limits.
            builder.AddAttribute(4, "min", min);
            builder.AddAttribute(5, "max", max);
            builder.AddAttribute(6, "class", "form-control");
            builder.AddAttribute(7, "id", id);
            builder.AddAttribute(8, "placeholder", placeholder);
            AddBinding(builder, "value", value, setValue, culture);
            builder.CloseElement();
            // Bootstrap's floating label needs the label after the input inside the form-floating
            // container.
            builder.AddMarkupContent(40, $"<label for=\"{id}\">{label}</label>");
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders a two-column row: the caption with a help tooltip showing description, then the
        /// supplied control fragment.
        /// </summary>
        private void BuildSwitchRow(RenderTreeBuilder builder, int sequence, string caption, string description, string captionStyle, RenderFragment control)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "justify-content-start align-items-center row g-3 mx-1 mb-3");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col");
            builder.AddAttribute(4, "style", captionStyle);
            builder.AddContent(5, caption + " ");
            builder.OpenComponent<Tooltip>(6);
            builder.AddComponentParameter(7, "Text", description);
            builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(helpBuilder => helpBuilder.AddMarkupContent(0, HelpIconMarkup)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "col");
            builder.AddContent(11, control);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Returns a fragment rather than rendering directly, so a caller can place it inside
        /// another row or wrapper, as the battery-low row does.
        /// </summary>
        private RenderFragment Switch(string id, bool value, Action<bool> setValue) => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-check form-switch");
            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "class", "form-check-input");
            builder.AddAttribute(4, "type", "checkbox");
            builder.AddAttribute(5, "style", "width:50px; height:25px");
            builder.AddAttribute(6, "id", id);
            // Checkboxes bind through "checked" rather than "value", and no culture is needed for
            // a bool.
            AddBinding(builder, "checked", value, setValue, null);
            builder.CloseElement();
            builder.CloseElement();
        };

        /// <summary>
        /// Adds two handlers to the current element. oninput uses Blazor's binder to convert the
        /// raw text with culture and call setValue, so Email tracks every keystroke. onchange then
        /// sends the updated Email to the hub. For example, typing 587 into the port field calls
        /// the setter with 5, 58 and 587, and leaving the field sends Email with port 587.
        /// </summary>
        private void AddBinding<T>(RenderTreeBuilder builder, string attributeName, T value, Action<T> setValue, CultureInfo culture)
        {
            builder.AddAttribute(30, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnEmailSettingsChanged));
            builder.AddAttribute(31, attributeName, BindConverter.FormatValue(value, culture));
            builder.AddAttribute(32, "oninput", EventCallback.Factory.CreateBinder(this, setValue, value, culture));
            // Tells the renderer that the event updates this attribute, so the DOM value and the
            // render tree stay consistent during diffing.
            builder.SetUpdatesAttributeName(attributeName);
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Runs after every render, not just the first, so the browser title is set again on
            // each re-render. It relies on a page-level JavaScript function named setTitle.
            await JSRuntime.InvokeVoidAsync("setTitle", "UPScom - Email Settings");
        }

        protected override async Task OnInitializedAsync()
        {
            hubConnection = new HubConnectionBuilder()
                    .WithUrl(NavigationManager.ToAbsoluteUri("/2CBF23D557DF4CC9914315102717E98E"))
                    .Build();

            // The handler is registered before StartAsync so the reply to the request below cannot
            // arrive unhandled. StateHasChanged is needed because a hub message is not a UI event
            // and triggers no render by itself.
            hubConnection.On<MimeSmtpEmail>("ReceiveAllEmailSettings", email =>
            {
                Email = email;
                StateHasChanged();
            });

            await hubConnection?.StartAsync();
            // Asks the server to answer with ReceiveAllEmailSettings.
            await hubConnection?.SendAsync("SendEmailSettings");
        }

        /// <summary>
        /// True only while the hub connection reports the Connected state.
        /// </summary>
        public bool IsConnected =>
            hubConnection.State == HubConnectionState.Connected;

        public async ValueTask DisposeAsync()
        {
            // Guards the case where the component is disposed before OnInitializedAsync created
            // the connection.
            if (hubConnection is not null)
            {
                await hubConnection.DisposeAsync();
            }
        }

        private void LoadDesignTimeData()
        {
            // Gives the form an empty settings object to render without a hub reply.
            Email = new MimeSmtpEmail();
        }

        /// <summary>
        /// Called from onchange, after oninput has already written the new value into Email. It
        /// sends the whole settings object, not just the changed field.
        /// </summary>
        private async Task OnEmailSettingsChanged(ChangeEventArgs e)
        {
            // Send the new email settings
            await hubConnection.SendAsync("EmailSettingsChanged", Email);
        }
    }
}
