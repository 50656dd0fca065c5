/*
 * Drives one full pairing round through MobilePairingService on the shared in-process server. The
 * desktop requests a code, and a separate HttpClient plays the phone and claims it. The desktop
 * then approves, lists and removes the device. The status message moves from Pending to Waiting
 * for approval only because the claim is posted between the two checks. The device id and name the
 * phone sent are what the paired list reports back.
 */
using System.Net.Http.Json;
using HtsClient.Services;

namespace HtsClient.Tests.Mobile;

/// <summary>Pairing a phone through MobilePairingService against the stand-in relay.</summary>
[Collection("server")]
public class MobilePairingTests(ServerFixture server)
{
    [Fact]
    public async Task Phone_entering_the_code_is_paired_on_approval_and_can_be_removed()
    {
        var pairing = new MobilePairingService("11122233344");
        var code = await pairing.RequestPairingCodeAsync();
        Assert.True(code!.ExpiresAt > DateTime.UtcNow);
        Assert.Equal("Pending", (await pairing.CheckPendingStatusAsync(code.Code))!.Message);

        // The phone enters the code.
        using var phone = new HttpClient { BaseAddress = new Uri(server.Url) };
        await phone.PostAsJsonAsync("/api/pairing/claim", new { code = code.Code, deviceId = "phone-1", deviceName = "Galaxy" });
        Assert.Equal("Waiting for approval", (await pairing.CheckPendingStatusAsync(code.Code))!.Message);

        Assert.True((await pairing.ApproveAsync(code.Code, true, true))!.Success);
        var device = Assert.Single(await pairing.GetPairedDevicesAsync());
        Assert.Equal(("phone-1", "Galaxy"), (device.DeviceId, device.DeviceName));

        Assert.True(await pairing.RemoveDeviceAsync("phone-1"));
        Assert.Empty(await pairing.GetPairedDevicesAsync());
    }
}
