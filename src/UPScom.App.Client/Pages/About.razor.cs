/*
 * Renders an about page that combines fixed HTML blocks (a title bar, a product description with a
 * supported device list, and scrollable terms of use) with a host information card filled from a
 * SignalR hub. On initialization the component opens a hub connection, registers handlers for
 * ReceiveAppVersion and ReceiveHostInfo, and then requests both values once. A timer then keeps
 * sending SendHostInfo requests, and each ReceiveHostInfo message replaces hostInfo and triggers a
 * re-render, which keeps the shown host time current. BuildRenderTree reads both fields on every
 * render, so their rows stay empty until the first replies arrive. DisposeAsync tears down the
 * connection and the timer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using UPScom.Lib.Models.ViewModels;

namespace UPScom.App.Client.Pages
{
    /// <summary>
    /// Makes the component a routable page at /about; the router discovers pages through this
    /// attribute.
    /// </summary>
    [Route("/about")]
    public class About : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Bootstrap classes for the caption column of every host info row: bold text,
        /// right-aligned from the lg breakpoint upward so the captions line up against their values
        /// in the second column.
        /// </summary>
        private const string HostInfoCaptionClass = "col-lg-3 form-label fw-bold text-lg-end";
        /// <summary>
        /// A line break and indentation placed as markup between consecutive host info rows;
        /// whitespace between the row divs collapses in layout, so it only shapes the emitted HTML.
        /// </summary>
        private const string RowSeparator = "\r\n                        ";

        /// <summary>
        /// Gray title bar that sits directly under the orange top border of the outer card; its top
        /// corners are squared so it stays flush with that border.
        /// </summary>
        private const string HeaderMarkup =
            "<div class=\"card-header\" style=\"background: #777777; color:white; border: none; border-top-left-radius: 0; border-top-right-radius: 0 \">" +
            "<div class=\"align-bottom\" style=\"font-size:3em\">UPScom</div>\r\n" +
            "<div>Uninterruptible Power Supply Management Software</div></div>\r\n\r\n";

        /// <summary>
        /// Static product description card; the device list is centered by a flex container around
        /// the list. Like the other markup constants it goes through AddMarkupContent, so it is
        /// inserted as raw HTML rather than as escaped text.
        /// </summary>
        private const string DescriptionMarkup =
            "<div class=\"card shadow mx-lg-5 my-3\"><div class=\"card-body\">" +
            "<h5 class=\"card-title\" style=\"color:#E57900\">What is UPScom</h5>\r\n" +
            "<p class=\"card-text\"><bold>UPScom</bold> is a UPS management software for UPS devices\r\n" +
            "from Mirotec Elektronik GmbH that enables controlled system shutdown.\r\n" +
            "During a power failure, UPScom allows you to shut down and power off\r\n" +
            "your connected devices, preventing data from being lost or corrupted and sends\r\n" +
            "e-mail status messages on various events.\r\n" +
            "</p>\r\n" +
            "<h5 class=\"card-title\" style=\"color:#E57900\">View and Monitor your Mirotec Elektronik UPS</h5>\r\n" +
            "<p class=\"card-text\"><bold>UPScom</bold> monitoring and management capabilities \r\n" +
            "provide insight into the battery backups power performance and connected\r\n" +
            "devices energy consumption.\r\n" +
            "</p>\r\n" +
            "<h5 class=\"card-title\" style=\"color:#E57900\">Supported Devices and Operating Systems</h5>\r\n" +
            "<p class=\"card-text\"><bold>UPScom</bold> supports Microsoft Windows® and Linux operating systems and\r\n" +
            "may only be used with the following UPS devices from Mirotec Elektronik GmbH:\r\n" +
            "<div class=\"d-flex\"><ul class=\"mx-auto justify-content-center\" style=\"font-size:1.0rem;\">" +
            "<li>UPSI-1208(D), UPSI-1208DP2, UPSI-1208DP3, UPSI-1208IP*</li>\r\n" +
            "<li>UPSI-2406(D), UPSI-2406DP1, UPSI-2406DP2, UPSI-2406DP3, UPSI-2406IP*</li>\r\n" +
            "<li>UPSI-2412(D), UPSI-2412DP2, UPSI-2412DP3</li>\r\n" +
            "<li>DC2412-UPSD, UPSIC-1205D, UPSIC-2403D with FW-Version greater v2.0.3</li>\r\n" +
            "<li>PSZ-1063 with FW-Version greater 2.0.3</li></ul></div></p></div></div>\r\n";

        /// <summary>
        /// Terms of use card capped at 65 percent of the viewport height with a vertical scrollbar,
        /// so the long legal text does not push the host information card far down the page.
        /// </summary>
        private const string TermsOfUseMarkup =
            "<div class=\"card shadow mx-lg-5 my-3\" style=\"max-height:65vh; overflow-y:scroll\"><div class=\"card-body\">" +
            "<h4 class=\"card-title\" style=\"color:#E57900\">Term of Use</h4>\r\n" +
            "<p class=\"card-text\"><h5>1. Subject matter of the contract</h5></p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "Mirotec Elektronik GmbH in Exampleton (creator), grants the user the non-exclusive, \r\n" +
            "non-transferable right to use the licensed software and documentation \r\n" +
            "in accordance with the following license terms; otherwise, all rights \r\n" +
            "to the software and documentation remain with its licensors.\r\n" +
            "</p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "The object of the contract is the software in the version generally\r\n" +
            "published by the creator at the time of the conclusion of the contract. A\r\n" +
            "detailed functional description of the purchased software is available on\r\n" +
            "request from the creator with regard to the specific product as part of the\r\n" +
            "product data sheet or similar documents.\r\n" +
            "</p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "The achievement of the creator does not contain a requirement of the user on\r\n" +
            "carrying out program extensions or program changes after supply of the software,\r\n" +
            "also not, if these become necessary due to legal changes. The user is\r\n" +
            "responsible for the procurement of such program extensions or changes, including\r\n" +
            "adaptations of the software to changed legal regulations. The creator offers\r\n" +
            "corresponding services within the framework of separate software maintenance and\r\n" +
            "support contracts.\r\n" +
            "</p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "The technical standards used by the creator within the scope of service\r\n" +
            "provision are available on request. The creator reserves the right to change the\r\n" +
            "support of technical standards and security measures, provided that either<br>\r\n\r\n" +
            "(i) the change serves to improve security or <br>\r\n" +
            "(ii) is legally mandatory or<br>\r\n" +
            "(iii) the change is not associated with any significant restrictions on use<br>\r\n\r\n" +
            "in accordance with the contract.\r\n" +
            "</p>\r\n" +
            "<p>&nbsp;</p>\r\n" +
            "<p class=\"card-text\"><h5>2. Usage and Exploitation Rights</h5></p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "2.1.\r\n" +
            "The user may save the software on the hard drive and use it within the framework\r\n" +
            "of the intended execution of the Duplicate application. He is also entitled to\r\n" +
            "make necessary backup copies to create. The creation of further copies of the\r\n" +
            "software is not permitted. A reproduction of the user manual provided in\r\n" +
            "electronic form and the other documentation and documents (accompanying texts,\r\n" +
            "supplied Pictures, etc.) is not permitted. The software must be in the version\r\n" +
            "provided by the creator released operating system environment and under the\r\n" +
            "recommended Hardware requirements are used.\r\n" +
            "</p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "2.2.\r\n" +
            "Use of the software is only permitted for your own purposes. A paid or free\r\n" +
            "transfer of the software to third parties, the granting of Sub-licenses and the\r\n" +
            "use of the software as part of an application service Providing for third\r\n" +
            "parties (ASP) or the provision of the software as Services for third parties are\r\n" +
            "not permitted. Exceptions to this require prior express consent from the creator\r\n" +
            "in text form. A rental the software is not permitted. The user is not authorized\r\n" +
            "to use the Translate, edit, decompile, reverse engineer software or to\r\n" +
            "disassemble.\r\n" +
            "</p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "2.3.\r\n" +
            "Does the user need information necessary to establish interoperability of the\r\n" +
            "software with independently created other computer programs are, he has to\r\n" +
            "address a request in writing to the creator, unless such changes have already\r\n" +
            "been made in accordance with the product information or supplied data are\r\n" +
            "permitted. The creator reserves the right to change the to provide or refuse to\r\n" +
            "provide required information.\r\n" +
            "</p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "2.4.\r\n" +
            "The user or distributor is not authorized, himself or through third parties\r\n" +
            "eliminate possible program errors. This does not apply if the creator has the\r\n" +
            "Refused to make these changes.\r\n" +
            "</p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "2.5.\r\n" +
            "The user is prohibited from copyright notices, trademarks and / or in change\r\n" +
            "ownership information contained in the software.\r\n" +
            "</p>\r\n" +
            "<p>&nbsp;</p>\r\n" +
            "<p class=\"card-text\"><h5>3. Warranty</h5></p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "3.1.\r\n" +
            "Claims from liability for defects become statute-barred after 12 months.\r\n" +
            "</p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "3.2.\r\n" +
            "The subject of the warranty is the software exclusively in the version dated\r\n" +
            "delivered version. Errors in the software, which are due to subsequent\r\n" +
            "Interventions by the user are just as little subject of the Warranty such as\r\n" +
            "errors in the user's operating system or third-party products. The user is not\r\n" +
            "entitled to program extensions or Program changes after the transfer of risk,\r\n" +
            "not even if they are due to legal changes become necessary.\r\n" +
            "</p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "3.3.\r\n" +
            "The user must report obvious defects immediately. The ad has to be made in\r\n" +
            "writing. Yours is a comprehensible description of the Include any symptoms that\r\n" +
            "have occurred.\r\n" +
            "</p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "3.4.\r\n" +
            "The creator will correct properly indicated deficiencies. The creator is\r\n" +
            "authorized to remove the changes to the software, insofar as a result, the\r\n" +
            "contractual performance is no more than insignificant is changed. The\r\n" +
            "rectification of defects is not carried out individually, but through the\r\n" +
            "Importing regular updates. Only in the case of serious defects a correction\r\n" +
            "through unscheduled hot-fixes.\r\n" +
            "</p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "3.5.\r\n" +
            "The user supports the creator in eliminating defects and provides in particular,\r\n" +
            "all information necessary to remedy defects and Documents available.\r\n" +
            "</p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "3.6.\r\n" +
            "The user is not entitled to remedy defects himself.If it turns out that the\r\n" +
            "notice of defect was unjustified, the creator can charge the user for the effort\r\n" +
            "incurred for troubleshooting and analysis, insofar as the user could have\r\n" +
            "recognized the non-existence of a defect by exercising the necessary care.\r\n" +
            "</p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "3.7.\r\n" +
            "Claims for damages or reimbursement of expenses are in accordance with section 4\r\n" +
            "of this Terms of use limited.\r\n" +
            "</p>\r\n" +
            "<p>&nbsp;</p>\r\n" +
            "<p class=\"card-text\"><h5>4. Liability</h5></p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "4.1.\r\n" +
            "The creator is only liable for intent and gross negligence on the part of the\r\n" +
            "holder, their legal representatives or vicarious agents as well as for damages\r\n" +
            "resulting from injury to life, body or the Health based on a breach of duty by\r\n" +
            "the creator, theirs legal representatives or vicarious agents have to represent.\r\n" +
            "</p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "4.2.\r\n" +
            "For other culpable violation of essential contractual obligations, the creator\r\n" +
            "is liable, regardless of the legal reason, on the merits, but the creator is\r\n" +
            "otherwise liable only to the extent of the typically foreseeable damage or the\r\n" +
            "typically foreseeable expenses.\r\n" +
            "</p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "4.3.\r\n" +
            "Moreover, liability is excluded.\r\n" +
            "</p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "4.4\r\n" +
            "Insofar as the creator is liable according to section 4.2, the liability is\r\n" +
            "limited to the amount covered by the creator's business liability insurance.\r\n" +
            "</p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "4.5\r\n" +
            "The creator is not liable for damages, if and to the extent that the user of\r\n" +
            "them Occurrence through measures that can be reasonably expected of him - in\r\n" +
            "particular program and Data backup - could have prevented.\r\n" +
            "</p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "4.6.\r\n" +
            "The provisions of this section 4 also apply in favor of employees and other\r\n" +
            "vicarious agents from the creator.\r\n" +
            "</p>\r\n" +
            "<p class=\"card-text\">\r\n" +
            "4.7.\r\n" +
            "The provisions of the Product Liability Law remain unaffected.\r\n" +
            "</p></div></div>\r\n";

        /// <summary>
        /// Created in OnInitializedAsync and disposed in DisposeAsync; in between, the timer
        /// callback uses it for the periodic requests.
        /// </summary>
        private HubConnection? hubConnection;
        /// <summary>
        /// Version text from the last ReceiveAppVersion message; it stays null until that message
        /// arrives, which leaves the version row's value empty.
        /// </summary>
        private string? appVersion;
        /// <summary>
        /// Drives the periodic SendHostInfo requests; it is created at the end of
        /// OnInitializedAsync, after the connection is started and the first requests are sent.
        /// </summary>
        private Timer? _timer;
        /// <summary>
        /// Latest host snapshot from ReceiveHostInfo; each message replaces the whole object, and
        /// BuildRenderTree reads it with null-conditional access, so a missing snapshot renders
        /// empty values.
        /// </summary>
        private HostInfoViewModel? hostInfo;

        /// <summary>
        /// Builds the page by hand with RenderTreeBuilder. Sequence numbers are fixed literals that
        /// increase in source order, and the renderer matches frames between successive renders by
        /// them, so an element must keep its number across renders and the numbers must not be
        /// computed at run time.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddMarkupContent(1, "<h1>About</h1>\r\n    ");
            builder.AddMarkupContent(2, "<p>Displays information about this software and host system.</p>\r\n    ");

            // Outer card with a thick orange top border; the header markup and the card body
            // opened below are its children.
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "card shadow p-0");
            builder.AddAttribute(5, "style", "border: none; border-top: solid; border-top-color: #E57900; border-top-width: 25px");
            builder.AddMarkupContent(6, HeaderMarkup);

            // Gray card body that holds the description, the terms and the host info cards, in
            // that order.
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "card-body");
            builder.AddAttribute(9, "style", "background-color: #DDDDDD; color:black;");
            builder.AddMarkupContent(10, DescriptionMarkup);
            builder.AddMarkupContent(11, TermsOfUseMarkup);

            // Host information card
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "card shadow mx-lg-5 my-3");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "card-body");
            builder.AddMarkupContent(16, "<h5 class=\"card-title\" style=\"color:#E57900\">Host Informations</h5>\r\n                    ");
            // The four rows take the odd sequence numbers 19 to 25 and the separators take the
            // even numbers between them, so every frame in the paragraph has a distinct, fixed
            // number.
            builder.OpenElement(17, "p");
            builder.AddAttribute(18, "class", "card-text");
            // hostInfo is null before the first ReceiveHostInfo message, so null is passed and the
            // row shows only its caption.
            AddHostInfoRow(builder, 19, HostInfoCaptionClass, "Host Name:", hostInfo?.Name);
            builder.AddMarkupContent(20, RowSeparator);
            // The value changes with each host info reply, and it is this row that the timer's
            // repeated requests keep current.
            AddHostInfoRow(builder, 21, HostInfoCaptionClass, "Host Time:", hostInfo?.SystemTime);
            builder.AddMarkupContent(22, RowSeparator);
            AddHostInfoRow(builder, 23, HostInfoCaptionClass, "Host System:", hostInfo?.OperatingSystemName);
            builder.AddMarkupContent(24, RowSeparator);
            // The version row puts col-auto in front of the shared caption classes; its value
            // comes from appVersion, which is requested only once, at initialization.
            AddHostInfoRow(builder, 25, "col-auto " + HostInfoCaptionClass, "UPScom Version:", appVersion);
            // Closes the paragraph, the card body and the host card, innermost first.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Closes the gray card body, the outer bordered card and the top-level div, matching
            // the opens at the start of the method; every OpenElement needs exactly one
            // CloseElement, in reverse order.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Emits one row with a caption label and a value label, shown as two columns from the lg
        /// breakpoint up and stacked below it. The region lets the inner frames number themselves
        /// from 0, so all four calls reuse the same inner numbers, and each row is told apart by
        /// the outer sequence passed in.
        /// </summary>
        private static void AddHostInfoRow(RenderTreeBuilder builder, int sequence, string captionClass, string caption, object? value)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row row-cols-1 row-cols-lg-2");
            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "class", captionClass);
            // AddContent escapes the caption as plain text, unlike the AddMarkupContent calls.
            builder.AddContent(4, caption);
            builder.CloseElement();
            builder.AddMarkupContent(5, "\r\n                            ");
            builder.OpenElement(6, "label");
            builder.AddAttribute(7, "class", "form-label text-start");
            // The value is rendered as text through its string form; a null value yields an empty
            // label.
            builder.AddContent(8, value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Runs after every render, including each re-render caused by a host info reply, because
        /// firstRender is not checked. It depends on a JavaScript function named setTitle being
        /// available on the page; if that function is absent, the interop call throws.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await JSRuntime.InvokeVoidAsync("setTitle", "UPScom - About");
        }

        /// <summary>
        /// Handlers are registered before StartAsync so that the replies to the initial requests
        /// already have a handler when they arrive. The connection must be started before SendAsync
        /// is called, because sending on a connection that is not connected fails.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // The hub path is relative; ToAbsoluteUri resolves it against the app's base URI, so
            // the client connects to the same host that serves the app.
            this.hubConnection = new HubConnectionBuilder()
                .WithUrl(NavigationManager.ToAbsoluteUri("/2CBF23D557DF4CC9914315102717E98E"))
                .Build();

            // Hub callbacks run outside Blazor's own event handling, so StateHasChanged is needed
            // to schedule a re-render that shows the new version.
            this.hubConnection.On<string>("ReceiveAppVersion", (version) =>
            {
                this.appVersion = version;
                StateHasChanged();
            });

            // Follows the same pattern for host info: the received object replaces the previous
            // snapshot as a whole, and then a re-render is requested.
            this.hubConnection.On<HostInfoViewModel>("ReceiveHostInfo", (hostinfo) =>
            {
                this.hostInfo = hostinfo;
                StateHasChanged();
            });
            // Awaiting the start guarantees that the connection is established before the two
            // requests that follow. Those requests fetch the version and the first snapshot right
            // away instead of waiting for the first timer tick.
            await hubConnection!.StartAsync();
            await hubConnection?.SendAsync("SendAppVersion");
            // The timer created next starts after these initial requests, so its first tick lands
            // one second later on a hub that is already connected.
            await hubConnection?.SendAsync("SendHostInfo");

            // Timer, for update host info (every second) ...
            this._timer = new Timer(
                DateTimeCallback, null, TimeSpan.FromSeconds(1.0), TimeSpan.FromSeconds(1.0)
                );
        }

        /// <summary>
        /// Reports whether the connection created in OnInitializedAsync is currently Connected, so
        /// it has meaning only after initialization has run.
        /// </summary>
        public bool IsConnected => this.hubConnection!.State == HubConnectionState.Connected;

        /// <summary>
        /// Invoked on a timer thread with the null state given at creation. The send runs inside
        /// Task.Run so that the asynchronous call can be awaited within a try block, and a failure
        /// such as a dropped connection is caught there instead of escaping unobserved.
        /// </summary>
        private void DateTimeCallback(object? state)
        {
            Task.Run(async () =>
            {
                try
                {
                    await this.hubConnection?.SendAsync("SendHostInfo");
                }
                catch (Exception e)
                {
                    // Failures are only written to the console; the next tick tries again, so a
                    // broken connection just pauses the updates.
                    Console.WriteLine("Error sending host info: " + e.Message);
                }
            });
        }

        /// <summary>
        /// Runs when the component is removed. Disposing the connection stops the hub messages, and
        /// disposing the timer stops further ticks; the null checks cover disposal before
        /// OnInitializedAsync has created either object.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (hubConnection != null)
            {
                await hubConnection.DisposeAsync();
            }

            if (this._timer != null)
            {
                await this._timer.DisposeAsync();
            }
        }

        /// <summary>
        /// Both services are injected by the framework before initialization; they are used for the
        /// page title call and for resolving the hub URL.
        /// </summary>
        [Inject] private IJSRuntime JSRuntime { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }
    }
}
