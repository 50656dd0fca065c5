// Stand-in for the maker's mobile relay hub (SignalR, JSON protocol: camelCase names, enums as numbers),
// mapped at {HTS_RELAY_URL}/hubs/relay. The desktop and its paired phones join by one client id (the
// desktop's account number, as in pairing); the hub passes their messages on unchanged and checks nothing.
//
// Hub methods the clients invoke:
//   JoinDesktop(string clientId)                      desktop
//   JoinMobile(string clientId)                       phone; the desktop then gets "MobileConnected"(true),
//                                                     and "MobileConnected"(false) when that phone disconnects
//   SendCommand(string clientId, object command)      phone   -> desktop "ReceiveCommand"(command)
//   SendEvent(string clientId, object evt)            desktop -> phones  "ReceiveEvent"(evt)
//   SendSearchResult(string clientId, object result)  desktop -> phones  "ReceiveSearchResult"(result)  (StockSearchResult)
//   SendPriceTick(string clientId, object tick)       desktop -> phones  "ReceivePriceTick"(tick)        (PriceTick)
//
// Message shapes the desktop and the phone agree on (the hub does not look inside):
//   command: {commandId: string, type: CommandType, data: {...}}   data keys as MobileCommandHandler reads them
//   event:   {type: EventType, priority: EventPriority, payload: ..., timestamp: UTC}
//            the answer to a command is the event CommandResult, payload {commandId, success, message}
using Microsoft.AspNetCore.SignalR;

namespace HtsServer;

public class RelayHub : Hub
{
    static string Desktop(string clientId) => "desktop:" + clientId;
    static string Mobile(string clientId) => "mobile:" + clientId;

    public Task JoinDesktop(string clientId) =>
        Groups.AddToGroupAsync(Context.ConnectionId, Desktop(clientId));

    public async Task JoinMobile(string clientId)
    {
        Context.Items["mobile"] = clientId;
        await Groups.AddToGroupAsync(Context.ConnectionId, Mobile(clientId));
        await Clients.Group(Desktop(clientId)).SendAsync("MobileConnected", true);
    }

    public Task SendCommand(string clientId, object command) =>
        Clients.Group(Desktop(clientId)).SendAsync("ReceiveCommand", command);

    public Task SendEvent(string clientId, object evt) =>
        Clients.Group(Mobile(clientId)).SendAsync("ReceiveEvent", evt);

    public Task SendSearchResult(string clientId, object result) =>
        Clients.Group(Mobile(clientId)).SendAsync("ReceiveSearchResult", result);

    public Task SendPriceTick(string clientId, object tick) =>
        Clients.Group(Mobile(clientId)).SendAsync("ReceivePriceTick", tick);

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (Context.Items.TryGetValue("mobile", out var clientId) && clientId is string id)
            await Clients.Group(Desktop(id)).SendAsync("MobileConnected", false);
        await base.OnDisconnectedAsync(exception);
    }
}
