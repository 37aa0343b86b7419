// RdaExample <host> <port> <user> <password> [<panel ip> <panel user> <panel password>]:
// runs RdaClient's platform calls in order and prints each Result, then logs in to the panel when one is given.
using System.Text.Json;
using Siemens.Welrator.Hmi.RDA.RDACore;
using Siemens.Welrator.Hmi.RDA.RDACore.Transfer;

// Data is serialized to JSON, so a null Data prints as null.
void Print<T>(string call, Result<T> result)
{
    Console.WriteLine($"{call}: Success={result.Success} Message={result.Message} Data={JsonSerializer.Serialize(result.Data)}");
}

var client = RdaClient.Instance;
// Needs at least four arguments. Host and Port are set before any call.
client.Host = args[0];
client.Port = args[1];
// Subscribed before login so that refresh events raised during the later calls are printed.
client.RefreshEvent += device => Console.WriteLine($"RefreshEvent: {device.DeviceCode} VpnState={device.VpnState} LAN {device.LanIp}");

var login = await client.Login(args[2], args[3], true);
Print("Login", login);
if (!login.Success)
{
    return;
}
var vpnList = await client.GetVPNList();
Print("GetVPNList", vpnList);
// The first VPN server, or null when the list is empty or Data is null.
client.SelectedVpnServer = vpnList.Data?.FirstOrDefault();
Print("GetProjects", await client.GetProjects());
var devices = await client.GetDeviceList("", null, null, 0, 10);
Print("GetDeviceList", devices);
// With no device found, an empty code is passed to the device calls that follow.
var deviceCode = devices.Data?.Records?.FirstOrDefault()?.DeviceCode ?? "";
Print("InitMQTT", await client.InitMQTT());
Print("SubscribeDevice", await client.SubscribeDevice(deviceCode));
Print("RequestState", await client.RequestState(deviceCode));
var credential = await client.InitVpn(deviceCode);
Print("InitVpn", credential);
Print("StartVPN", await client.StartVPN(credential.Data));
// InstanceId is null when no server was selected.
Print("Disconnect", await client.Disconnect(deviceCode, client.SelectedVpnServer?.InstanceId));
Print("Logout", await client.Logout());

if (args.Length >= 7)
{
    var panelLogin = await TransferClient.Instance.LoginAsync(args[4], CancellationToken.None, args[5], args[6]);
    // ResponseMessage is parsed as ProgressModel JSON only when it is not empty; otherwise Code
    // and LockTime print blank.
    var progress = string.IsNullOrEmpty(panelLogin.ResponseMessage) ? null : JsonSerializer.Deserialize<ProgressModel>(panelLogin.ResponseMessage);
    Console.WriteLine($"Panel LoginAsync: Status={panelLogin.Status} Code={(MessageCodes?)progress?.Code} LockTime={progress?.Value?.LockTime}");
}
