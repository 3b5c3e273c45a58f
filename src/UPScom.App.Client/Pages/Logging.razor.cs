/*
 * Shows an event log page whose entries come from a SignalR hub, newest first, with a button that
 * asks the hub to delete the logs. On initialization it connects to the hub, registers a handler
 * for "ReceiveAllEventLogs", requests the full list once, then starts a timer that repeats that
 * request every ten seconds. Each reply replaces the shared logList field, which the rendered card
 * reads. DisposeAsync shuts down both the connection and the timer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using UPScom.App.Client.Shared;
using UPScom.Lib.Models.Bases;

namespace UPScom.App.Client.Pages;

[Route ("/logging")]
public class Logging : ComponentBase, IAsyncDisposable
{
    private HubConnection hubConnection;

    /// <summary>
    /// Null until the first hub reply arrives, so the card gets null on the first render.
    /// </summary>
    private List<LogEventEntry> logList;

    private Timer _timer;

    /// <summary>
    /// Sequence numbers let Blazor's diff match frames between renders, so each must stay unique
    /// and fixed when markup is edited.
    /// </summary>
    protected override void BuildRenderTree (RenderTreeBuilder builder)
    {
        builder.OpenElement (0, "div");
        builder.AddMarkupContent (1, "<h1>Log Center</h1>\r\n        ");
        builder.AddMarkupContent (2, "<p>Displays the event log.</p>\r\n        ");
        builder.OpenComponent<LogEventCard> (3);
        builder.AddComponentParameter (4, "LogList", logList);
        builder.CloseComponent ();
        builder.CloseElement ();
        builder.AddMarkupContent (5, "\r\n");
        builder.OpenElement (6, "div");
        builder.AddAttribute (7, "class", "d-grid gap-2 d-md-block mt-3");
        builder.OpenElement (8, "button");
        builder.AddAttribute (9, "type", "button");
        builder.AddAttribute (10, "class", "btn btn-dark");
        // The delete request fires on mouse-up, not on click.
        builder.AddAttribute (11,
                              "onmouseup",
                              EventCallback.Factory.Create<MouseEventArgs> (this, ResetBtnClicked));
        builder.AddContent (12, "Delete Logs");
        builder.CloseElement ();
        builder.CloseElement ();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after every render, not only when firstRender is true, so the title is set again on
        // each re-render.
        await JSRuntime.InvokeVoidAsync ("setTitle", "UPScom - Logging");
    }

    protected override async Task OnInitializedAsync()
    {
        hubConnection = new HubConnectionBuilder ()
            .WithUrl (NavigationManager.ToAbsoluteUri ("/2CBF23D557DF4CC9914315102717E98E"))
            .Build ();
        
        // The handler is registered before StartAsync so the reply to the first request is
        // handled.
        hubConnection.On<List<LogEventEntry>> ("ReceiveAllEventLogs", logs =>
                                                                      {
                                                                          // Entries stamped 09:00 and 10:00 become [10:00,
                                                                          // 09:00].
                                                                          logList = logs
                                                                                   .OrderByDescending(log =>
                                                                                                          log.Time)
                                                                                   .ToList();
                                                                          StateHasChanged ();
                                                                      });

        await hubConnection.StartAsync ();
        await hubConnection.SendAsync ("SendAllEventLogs");

        // The first tick comes ten seconds after start, so the explicit send above fills the page
        // before then.
        _timer = new Timer (RefreshCallBack,
                            null,
                            TimeSpan.FromSeconds(10),
                            TimeSpan.FromSeconds(10));
    }

    public bool IsConnected =>
        hubConnection.State == HubConnectionState.Connected;

    private void RefreshCallBack (object? state)
    {
        // The timer callback is synchronous, so the send runs on a separate task. Nothing awaits
        // that task, so errors are caught and written to the console here.
        Task.Run (async () =>
                  {
                      try
                      {
                          // When hubConnection is null, this awaits a completed task instead.
                          await (hubConnection?.SendAsync ("SendAllEventLogs") ?? Task.CompletedTask);
                      }
                      catch (Exception ex)
                      {
                          Console.WriteLine ($"Error refreshing logs: {ex.Message}");
                      }
                  });
    }
    
    public async ValueTask DisposeAsync()
    {
        if (hubConnection is not null)
        {
            await hubConnection.DisposeAsync ();
        }

        if (_timer is not null)
        {
            await _timer.DisposeAsync ();
        }
    }
    
    [Inject]
    private IJSRuntime JSRuntime { get; set; }

    [Inject]
    private NavigationManager NavigationManager { get; set; }
    
    private async Task ResetBtnClicked (MouseEventArgs e)
    {
        // logList is not cleared here; the shown entries change only when a ReceiveAllEventLogs
        // message arrives.
        await hubConnection.SendAsync ("ResetAllEventLogs");
    }

}
