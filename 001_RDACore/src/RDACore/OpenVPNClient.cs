/*
 * Runs a local OpenVPN client for a remote access session and controls it through OpenVPN's TCP
 * management interface on loopback. Start writes the configuration and management password to
 * files in a fixed temp subfolder, launches the registry-located binary and waits for stdout to
 * report the TAP DHCP address. It then connects to the management port and authenticates.
 * FindAndSetTapIp later moves the TAP adapter to a free address inside the panel's LAN subnet and
 * removes default routes through it. MQTT handlers registered by the constructor share a
 * command-id keyed session context with GetDevicePLCIp, and Shutdown or Dispose stop the process
 * and reset every session field.
 */
using System.Resources;
using Microsoft.IdentityModel.JsonWebTokens;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Timers;
using System.Xml.Linq;
using MQTTnet;
using MQTTnet.Exceptions;
using MQTTnet.Protocol;
using System.Management;
using Timer = System.Timers.Timer;
using Microsoft.Win32;
using Microsoft.IdentityModel.Tokens;
using log4net;
using MQTTnet.Server;
using System.Security.Principal;
using System.Net.Http;
using System.Threading;
using MQTTnet.Packets;
using System.Linq;

namespace Siemens.Welrator.Hmi.RDA.RDACore
{
	/// <summary>
	/// OpenVpnClient, start a openvpn process and provide apis to interact with it
	/// </summary>
	internal sealed class OpenVPNClient : IDisposable
	{
		#region Base configuration

		/// <summary>
		/// OpenVPN configuration text; Start writes it to client.ovpn and fails with
		/// VpnOpenFailDueToInvalidConfig when it is empty.
		/// </summary>
		private string vpnConf = "";

		/// <summary>
		/// Fixed subfolder of the user temp path holding the config, password, up script, logs and
		/// the remain file; the constructor creates it.
		/// </summary>
		private string tmpFolder = "";

		#endregion

		#region VPN Managementment Interface variable

		private Process? openvpnProcess;

		/// <summary>
		/// Replaced with a fresh TcpClient on every Start; it only connects after the TAP address
		/// has been reported.
		/// </summary>
		private TcpClient? managementClient;

		/// <summary>
		/// Stays null until Start connects, and Shutdown, CustomCommand and ManagedInterfaceAuth
		/// skip their management writes while it is null.
		/// </summary>
		private NetworkStream? managementStream;

		/// <summary>
		/// Interface name found by GetAdapterName after the static address is applied; it goes into
		/// the netsh line in up.cmd.
		/// </summary>
		private string tapName = "";

		/// <summary>
		/// Empty until OpenVPN stdout reports the DHCP address. The stdout handler relies on that
		/// emptiness to tell the first connect from a reconnect, and FindAndSetTapIp later replaces
		/// it with the address it picked.
		/// </summary>
		private string tapIp = "";

		/// <summary>
		/// Set together with hmiMac only after FindAndSetTapIp has found the renamed adapter;
		/// Shutdown resets both.
		/// </summary>
		private IPAddress hmiIp = IPAddress.None;

		private byte[] hmiMac = new byte[6];

		private bool isVpnOpen;

		/// <summary>
		/// True once the TAP adapter sits in the panel LAN and, on the first call of a session, the
		/// panel answered; IsTapIpDefault is its negation.
		/// </summary>
		private bool isTapIpChanged;

		private string managementPassword = string.Empty;

		/// <summary>
		/// One permit, so only one FindAndSetTapIp run changes the adapter and routes at a time;
		/// the finally block releases it.
		/// </summary>
		private SemaphoreSlim changeTapIpConcurrentLimiter = new(1, 1);

		/// <summary>
		/// Compared with broadcast device codes in HandleDeviceState and written into the remain
		/// file once the TAP address is known.
		/// </summary>
		private string currentDeviceCode = string.Empty;

		private string currentInstanceId = string.Empty;
		#endregion

		#region External API
		/// <summary>
		/// Options for broadcast payloads: property names match case-insensitively and public
		/// fields are filled too.
		/// </summary>
		private JsonSerializerOptions jsonDeserialOptions = new()
		{
			PropertyNameCaseInsensitive = true,
			IncludeFields = true,
			DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
		};

		/// <summary>
		/// IP Helper ARP request; both addresses are passed as int built from network-order bytes,
		/// and the return value is a Win32 error code read as ArpResultEnum.
		/// </summary>
		[DllImport("Iphlpapi.dll", EntryPoint = "SendARP", ExactSpelling = true)]
		private static extern int SendARP(int destIp, int srcIp, byte[] macAddr, ref int physicalAddrLen);
		#endregion
		/// <summary>
		/// Runs once, for the static instance, so handler registration and folder creation happen
		/// when the type is first used.
		/// </summary>
		private OpenVPNClient()
		{
			// The "1" key matches what GetDevicePLCIp writes into IdCommandMap, which routes
			// status replies to HandleVpnStatusMsg; assignment replaces any earlier handler list.
			SimicasMqttClient.SimicasControlMqttMessageHandlers["1"] = [HandleVpnStatusMsg()];
			SimicasMqttClient.SimicasNoControlMqttMessageHandlers["broadcast"] = [HandleDeviceState()];
			tmpFolder = Path.Combine(Path.GetTempPath(), $"A65C876A-C9B9-4D23-AB90-767845BCB611");
			if (!Directory.Exists(tmpFolder))
			{
				Directory.CreateDirectory(tmpFolder);
			}
		}

		#region Properties

		public static OpenVPNClient Instance => instance;

		private static readonly OpenVPNClient instance = new OpenVPNClient();

		/// <summary>
		/// Whether the VPN is open
		/// </summary>
		public bool VpnOpen => isVpnOpen;

		/// <summary>
		/// Hmi ip
		/// </summary>
		public string HmiIp => hmiIp.ToString();

		/// <summary>
		/// Whether the tap IP is in default status
		/// </summary>
		public bool IsTapIpDefault => !isTapIpChanged;

		/// <summary>
		/// current device code
		/// </summary>
		public string CurrentDeviceCode
		{
			set { currentDeviceCode = value; }
			get { return currentDeviceCode; }
		}

		/// <summary>
		/// current instance id
		/// </summary>
		public string CurrentInstanceId
		{
			set { currentInstanceId = value; }
			get { return currentInstanceId; }
		}
		/// <summary>
		/// manager host
		/// </summary>
		public static string MangerHost => " 127.0.0.1 ";

		/// <summary>
		/// Resource lookup keyed by this class's full name; the stdout handler reads
		/// vpn_disconnect_msg from it.
		/// </summary>
		private static ResourceManager OPEN_VPN_RSC_MGR = new ResourceManager(typeof(OpenVPNClient).FullName!, typeof(OpenVPNClient).Assembly);

		public string TapIp => tapIp;

		/// <summary>
		/// Management interface of OpenVPN expose port
		/// </summary>
		public static string ManagerPort => 17888.ToString();

		/// <summary>
		/// Server configuration file content
		/// </summary>
		public string VpnConf { set { vpnConf = value; } }

		/// <summary>
		/// Management interface password file path
		/// </summary>
		[SupportedOSPlatform("windows10.0")]
		public string ManageMentInterfacePassFilePath
		{
			get
			{
				// Recreates an empty mi.txt whenever it is missing, so every read of this property
				// leaves the file on disk.
				var filePath = Path.Combine(tmpFolder, "mi.txt");
				if (!Path.Exists(filePath))
				{
					File.Create(filePath).Dispose();
				}
				// Every backslash is doubled, e.g. C:\t\mi.txt comes back as C:\\t\\mi.txt.
				return filePath.Replace("\\", "\\\\");
			}
		}

		/// <summary>
		/// Up script file path
		/// </summary>
		[SupportedOSPlatform("windows10.0")]
		public string UpScriptFilePath
		{
			get
			{
				// Same pattern as the password file: up.cmd is created empty if missing and
				// returned with doubled backslashes.
				var filePath = Path.Combine(tmpFolder, "up.cmd");
				if (!Path.Exists(filePath))
				{
					File.Create(filePath).Dispose();
				}
				return filePath.Replace("\\", "\\\\");
			}
		}

		/// <summary>
		/// Static access to the singleton's password; it must be set before Start, which writes it
		/// to mi.txt and sends it as the first management line.
		/// </summary>
		public static string ManagementPassword { get => instance.managementPassword; set { instance.managementPassword = value; } }

		#endregion

		#region Util.



		/// <summary>
		/// Reads exe_path under HKLM\SOFTWARE\OpenVPN and requires the file to exist with a file
		/// version not below MINIMUM_OPENVPN_VER; any of these failing throws OpenVpnNotInstall,
		/// and hosts older than Windows 10 throw VpnOpenFail.
		/// </summary>
		private string GetBinFolderFromWindowsRegistery()
		{
			if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 0))
			{
				using RegistryKey? lm = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\OpenVPN");
				if (lm == null)
				{
					throw SimicasClientException.SIMICAS_EXCEPTION.OpenVpnNotInstall;
				}
				var hmiOpenVpnBinPath = lm.GetValue("exe_path");
				if (hmiOpenVpnBinPath == null || !File.Exists(hmiOpenVpnBinPath as string))
				{
					throw SimicasClientException.SIMICAS_EXCEPTION.OpenVpnNotInstall;
				}
				var hmiOpenVpnVersionStr = FileVersionInfo.GetVersionInfo(hmiOpenVpnBinPath as string)?.FileVersion;
				// new Version throws on null or unparsable text; that exception reaches Start's
				// catch and is logged like any other failure.
				Version hmiOpenVpnVersion = new Version(hmiOpenVpnVersionStr);
				if (hmiOpenVpnVersion < SimicasOpenVpnConsts.MINIMUM_OPENVPN_VER)
				{
					throw SimicasClientException.SIMICAS_EXCEPTION.OpenVpnNotInstall;
				}
				return (hmiOpenVpnBinPath as string)!;
			}
			throw SimicasClientException.SIMICAS_EXCEPTION.VpnOpenFail;
		}

		/// <summary>
		/// Builds the handler for replies to the VPN status command. A reply is used only when its
		/// commandId has a waiting trigger in TriggerMap, and every required field must be present;
		/// otherwise the waiter is not signalled and simply times out.
		/// </summary>
		private Action<MqttApplicationMessageReceivedEventArgs> HandleVpnStatusMsg()
		{
			Action<MqttApplicationMessageReceivedEventArgs> handleMsg = (msg) =>
			{
				using var retMsgDocument = JsonDocument.Parse(Encoding.UTF8.GetString(msg.ApplicationMessage.Payload));
				retMsgDocument.RootElement.TryGetProperty("commandId", out JsonElement commandIdElement);
				retMsgDocument.RootElement.TryGetProperty("deviceName", out JsonElement deviceNameElement);
				retMsgDocument.RootElement.TryGetProperty("deviceVersion", out JsonElement deviceVersionElement);
				if (!SimicasMqttClient.TriggerMap.ContainsKey(commandIdElement.GetUInt32()))
				{
					return;
				}
				if (SimicasMqttClient.TriggerMap[commandIdElement.GetUInt32()] == null)
				{
					return;
				}
				// Left at their default value when no equipment with that id is present; they are
				// read with ToString rather than GetString.
				JsonElement plc1IpElement = new();
				JsonElement plc2IpElement = new();
				JsonElement plc3IpElement = new();
				JsonElement plc4IpElement = new();
				// Results are combined with &=, so every lookup still runs but one missing field
				// makes the whole reply rejected.
				bool tryParseResult = retMsgDocument.RootElement.TryGetProperty("productKey", out JsonElement productKeyElement);
				tryParseResult &= retMsgDocument.RootElement.TryGetProperty("deviceCode", out JsonElement deviceCodeElement);
				tryParseResult &= retMsgDocument.RootElement.TryGetProperty("eventTime", out JsonElement eventTimeElement);
				tryParseResult &= retMsgDocument.RootElement.TryGetProperty("data", out JsonElement dataElement);
				tryParseResult &= dataElement.TryGetProperty("vpnState", out JsonElement vpnStateElement);
				tryParseResult &= dataElement.TryGetProperty("vpnInstanceId", out JsonElement VpnInstanceIdElement);
				tryParseResult &= dataElement.TryGetProperty("sourceUser", out JsonElement sourceUserElement);
				tryParseResult &= dataElement.TryGetProperty("lan", out JsonElement lanElement);
				tryParseResult &= lanElement.TryGetProperty("ip", out JsonElement lanIpElement);
				tryParseResult &= lanElement.TryGetProperty("mask", out JsonElement lanMaskElement);
				tryParseResult &= lanElement.TryGetProperty("gateway", out JsonElement lanGatewayElement);
				tryParseResult &= dataElement.TryGetProperty("equipments", out JsonElement equipmentsElement);
				//check if equipmentsElement contains plc1-4

				foreach (JsonElement equipmentElement in equipmentsElement.EnumerateArray())
				{
					tryParseResult &= equipmentElement.TryGetProperty("id", out JsonElement idElement);

					if ("plc1".Equals(idElement.GetString()))
					{
						tryParseResult &= equipmentElement.TryGetProperty("ip", out plc1IpElement);
					}
					else if ("plc2".Equals(idElement.GetString()))
					{
						tryParseResult &= equipmentElement.TryGetProperty("ip", out plc2IpElement);
					}
					else if ("plc3".Equals(idElement.GetString()))
					{
						tryParseResult &= equipmentElement.TryGetProperty("ip", out plc3IpElement);
					}
					else if ("plc4".Equals(idElement.GetString()))
					{
						tryParseResult &= equipmentElement.TryGetProperty("ip", out plc4IpElement);
					}
					else
					{
						continue;
					}
				}
				if (!tryParseResult)
				{
					retMsgDocument.Dispose();
					return;
				}
				// eventTime is Unix milliseconds, e.g. 0 becomes 1970-01-01 00:00.
				DateTime eventTime = DateTimeOffset.FromUnixTimeMilliseconds(eventTimeElement.GetInt64()).DateTime;

				// cache result in the cm dict	
				SimicasMqttClient.MqttSessionContext[commandIdElement.GetUInt32()] = new DeviceRefreshModel(
					eventTime, deviceCodeElement.GetString(), VpnInstanceIdElement.GetString(), vpnStateElement.GetBoolean(), productKeyElement.GetString(),
					lanIpElement.GetString(), lanMaskElement.GetString(), lanGatewayElement.GetString(),
					plc1IpElement.ToString(), "0.0.0.0", "0.0.0.0", plc2IpElement.ToString(), "0.0.0.0", "0.0.0.0",
					plc3IpElement.ToString(), "0.0.0.0", "0.0.0.0", plc4IpElement.ToString(), "0.0.0.0", "0.0.0.0", sourceUserElement.GetString(),
					deviceNameElement.ToString(), deviceVersionElement.ToString()
				);
				SimicasMqttClient.TriggerMap[commandIdElement.GetUInt32()]?.Set();
				retMsgDocument.Dispose();
			};
			return handleMsg;
		}
		/// <summary>
		/// Handles device broadcasts. The session is torn down only when the broadcast is for the
		/// current device, reports VpnOpState false and the local VPN is open; subscribers get the
		/// event with that flag before Dispose resets the state.
		/// </summary>
		private Action<MqttApplicationMessageReceivedEventArgs> HandleDeviceState()
		{
			Action<MqttApplicationMessageReceivedEventArgs> handleMsg = (msg) =>
		   {
			   using var retMsgDocument = JsonDocument.Parse(Encoding.UTF8.GetString(msg.ApplicationMessage.Payload));
			   var deviceStateModel = JsonSerializer.Deserialize<DeviceVpnStateChangeModel>(retMsgDocument, jsonDeserialOptions);


			   var needDispose = !string.IsNullOrEmpty(currentDeviceCode) && currentDeviceCode.Equals(deviceStateModel.DeviceCode) && !deviceStateModel.VpnOpState&& isVpnOpen;
			   DeviceVpnOpStateEvent?.Invoke(deviceStateModel, needDispose);
			   if (needDispose)
			   {
				   this.Dispose();
			   }
		   };
			return handleMsg;
		}

		#endregion
		/// <summary>
		/// Shutdown first, so SIGTERM still goes over the management stream before it is closed;
		/// Start creates a new TcpClient, so the singleton can be started again afterwards.
		/// </summary>
		public void Dispose()
		{
			Shutdown();
			if (managementStream != null)
			{
				managementStream.Close();
				managementStream.Dispose();
			}
			if (managementClient != null)
			{
				managementClient.Close();
				managementClient.Dispose();
			}
		}


		/// <summary>
		/// Returns the new TAP address, the previous one, or empty. firstInvokeInVpnSession decides
		/// failure handling: on the first call a failure returns empty, on later calls most
		/// failures keep returning the previous tapIp.
		/// </summary>
		internal async Task<string> FindAndSetTapIp(string lanIp, string lanMask, string lanGateWay, string plc1Ip, string plc2Ip, string plc3Ip, string plc4Ip, bool firstInvokeInVpnSession)
		{
			await changeTapIpConcurrentLimiter.WaitAsync();
			IPAddress? resultAddr = null;
			try
			{
				if ("0.0.0.0".Equals(lanIp))
				{
					return this.tapIp;
				}
				// Unparsable PLC addresses stay null and never match a candidate; an unparsable
				// LAN address, mask or gateway ends the search with an empty result.
				IPAddress.TryParse(lanIp, out var lanIpAddr);
				IPAddress.TryParse(lanMask, out var subnetMast);
				IPAddress.TryParse(lanGateWay, out var lanGateWayAddr);
				IPAddress.TryParse(plc1Ip, out var plc1IpAddr);
				IPAddress.TryParse(plc2Ip, out var plc2IpAddr);
				IPAddress.TryParse(plc3Ip, out var plc3IpAddr);
				IPAddress.TryParse(plc4Ip, out var plc4IpAddr);
				if (lanIpAddr == null || subnetMast == null || lanGateWayAddr == null)
				{
					return string.Empty;
				}
				var existIpAddr = GetAllNetworkInterfaceIPs();
				foreach (var candidateIp in GetSubnetCollection(lanIpAddr, subnetMast))
				{
					if (existIpAddr.Contains(candidateIp.ToString()))
					{
						continue;
					}
					if (lanIpAddr.Equals(candidateIp))
					{
						continue;
					}
					if (subnetMast.Equals(candidateIp))
					{
						continue;
					}
					if (lanGateWayAddr.Equals(candidateIp))
					{
						continue;
					}
					if (object.Equals(plc1IpAddr, candidateIp))
					{
						continue;
					}
					if (object.Equals(plc2IpAddr, candidateIp))
					{
						continue;
					}
					if (object.Equals(plc3IpAddr, candidateIp))
					{
						continue;
					}
					if (object.Equals(plc4IpAddr, candidateIp))
					{
						continue;
					}
					// Checked last because it spawns arp.exe and sends an ARP request for each
					// candidate.
					if (IsIpConflict(candidateIp))
					{
						continue;
					}
					resultAddr = candidateIp;
					break;
				}
				if (resultAddr == null)
				{
					return string.Empty;
				}
				// Every adapter whose WMI caption contains TAP-Windows Adapter V9 gets the chosen
				// address with the LAN mask.
				var nics = new ManagementClass("Win32_NetworkAdapterConfiguration").GetInstances();
				foreach (ManagementObject nic in nics)
				{
					if (nic!["Caption"].ToString()!.Contains("TAP-Windows Adapter V9"))
					{
						ManagementBaseObject newIP = nic.GetMethodParameters("EnableStatic");
						newIP["IPAddress"] = new string[] { resultAddr.ToString() };
						newIP["SubnetMask"] = new string[] { lanMask };

						nic.InvokeMethod("EnableStatic", newIP, null);
					}
				}
				if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 0, 0))
				{
					// Polls up to 60 times, one second apart, for an Up interface holding the new
					// address, then writes a netsh command that re-applies the same address to
					// that interface into up.cmd.
					for (int i = 0; i < 60; i++)
					{
						tapName = GetAdapterName(resultAddr.ToString());
						if (!string.IsNullOrEmpty(tapName))
						{
							break;
						}
						await Task.Delay(1000);
					}
					await File.WriteAllTextAsync(UpScriptFilePath, $"netsh interface ip set address name=\"{tapName}\" static {resultAddr.ToString()} {lanMask}");
				}

				// The adapter never showed the address within the polling window, or the host is
				// older than Windows 10.
				if (string.IsNullOrEmpty(tapName))
				{
					if (firstInvokeInVpnSession)
					{
						return string.Empty;
					}
					else
					{
						return tapIp;
					}
				}
				// Set before GetIpMac because that ARP request uses tapIp as its source address.
				tapIp = resultAddr.ToString();
				hmiMac = GetIpMac(lanIpAddr);
				hmiIp = lanIpAddr;

				// tapIp already holds the new address here, so a route failure on a later call
				// returns that new address.
				if (!await RouteChange(lanIp, plc1Ip, plc2Ip, plc3Ip, plc4Ip, tapIp))
				{
					if (firstInvokeInVpnSession)
					{
						return string.Empty;
					}
					else
					{
						return tapIp;
					}
				}

				// On the first call the panel must answer through the tunnel or tapIp is cleared;
				// later calls mark the change and start the panel check without awaiting it.
				if (firstInvokeInVpnSession)
				{
					if (await SmartLinePanelHttpClientExtension.IsPanelConnectionValid(lanIp))
					{
						isTapIpChanged = true;
					}
					else
					{
						tapIp = string.Empty;
					}
				}
				else
				{
					isTapIpChanged = true;
					SmartLinePanelHttpClientExtension.IsPanelConnectionValid(lanIp);
				}
			}
			catch (Exception e)
			{
				// Every exception, including VpnOpenFail from IsIpConflict, ends here; the first
				// call also clears tapIp, and the result is always empty.
				LogFileHelper.Instance.WriteRemoteUserLog(e);
				if (firstInvokeInVpnSession)
				{
					this.tapIp = string.Empty;
				}

				return string.Empty;
			}
			finally
			{
				changeTapIpConcurrentLimiter.Release();
			}
			return tapIp;
		}

		/// <summary>
		/// Subscribes to the device topic, then makes up to 8 attempts: send the status command,
		/// register a trigger and the "1" route under its commandId, and wait 5 s for
		/// HandleVpnStatusMsg. A timeout adds a 4 s pause, so eight timeouts take about 72 s; a
		/// failed send retries at once.
		/// </summary>
		internal async Task<DeviceRefreshModel> GetDevicePLCIp(string deviceCode)
		{
			var cmId = 0u;
			var querySuccess = false;
			try
			{
				await SimicasMqttClient.AppendSubscribe([deviceCode]);
				for (int i = 0; i < 8; i++)
				{
					try
					{
						using var sessionTrigger = new AutoResetEvent(false);
						var tmpMsg = SimicasMqttCommands.VpnStatusCommand;
						if (!await SimicasMqttClient.SendMqttMsgOneWay(tmpMsg,
											 SimicasMQTTExtension.GenerateSimicasPublishTopic(deviceCode),
											 MqttQualityOfServiceLevel.AtLeastOnce))
							continue;
						// The commandId is read back from the exact message text that was sent, so
						// the reply can be matched to it.
						JsonDocument.Parse(tmpMsg).RootElement.TryGetProperty("commandId", out JsonElement cmidElement);
						cmId = cmidElement.GetUInt32();
						LogFileHelper.Instance.WriteRemoteDebugLog(LogTypeEnum.Info, $"cmdId:{cmId}");
						SimicasMqttClient.TriggerMap.TryAdd(cmId, sessionTrigger);
						SimicasMqttClient.IdCommandMap.TryAdd(cmId, "1");
						// The blocking wait runs on a pool thread so the async caller is not
						// blocked.
						querySuccess = await Task.Run(() => sessionTrigger.WaitOne(TimeSpan.FromSeconds(5)));
						SimicasMqttClient.TriggerMap.TryRemove(cmId, out var removeEvent);
						SimicasMqttClient.IdCommandMap.Remove(cmId, out var cmd);
						removeEvent?.Dispose();
						if (querySuccess)
						{
							break;
						}
						// Drops any context stored for this id after a timed-out attempt before
						// the next try.
						SimicasMqttClient.MqttSessionContext.Remove(cmId, out var pingRes);
						await Task.Delay(4000);
					}
					catch (Exception e)
					{
						LogFileHelper.Instance.WriteRemoteUserLog(e);
						SimicasMqttClient.TriggerMap.TryRemove(cmId, out var removeEvent);
						SimicasMqttClient.MqttSessionContext.Remove(cmId, out var pingRes);
						SimicasMqttClient.IdCommandMap.Remove(cmId, out var cmd);
						removeEvent?.Dispose();
					}
				}
				// Only the last attempt's commandId is looked up; missing success, a missing model
				// or a null VpnState throws GetDeviceStatusFail.
				object? pingResultObj = null;
				if (SimicasMqttClient.MqttSessionContext.ContainsKey(cmId))
				{
					pingResultObj = SimicasMqttClient.MqttSessionContext[cmId];
					SimicasMqttClient.MqttSessionContext.Remove(cmId, out var pingRes);
				}
				if (!querySuccess || pingResultObj == null || ((DeviceRefreshModel)pingResultObj).VpnState == null)
				{
					throw SimicasClientException.SIMICAS_EXCEPTION.GetDeviceStatusFail;
				}
				return (DeviceRefreshModel)pingResultObj;
			}
			finally
			{
				// Clears all three maps for the last id whatever happened; removing an absent key
				// just returns false.
				SimicasMqttClient.TriggerMap.TryRemove(cmId, out var removeEvent);
				SimicasMqttClient.MqttSessionContext.Remove(cmId, out var pingRes);
				SimicasMqttClient.IdCommandMap.Remove(cmId, out var cmd);
				removeEvent?.Dispose();
			}
		}

		/// <summary>
		/// Sends the close command up to 8 times and stops at the first accepted publish; no reply
		/// from the device is awaited, and errors are logged, not thrown.
		/// </summary>
		internal async Task CloseDeviceVpn(string deviceCode)
		{
			try
			{
				for (int i = 0; i < 8; i++)
				{
					if (!await SimicasMqttClient.SendMqttMsgOneWay(SimicasMqttCommands.DeviceVpnCloseCommand,
											 SimicasMQTTExtension.GenerateSimicasPublishTopic(deviceCode),
											 MqttQualityOfServiceLevel.AtLeastOnce))
					{
						LogFileHelper.Instance.WriteRemoteUserLog(LogTypeEnum.Warning, $"Close Device:{deviceCode} via MQTT fail");
						continue;
					}
					else
					{
						LogFileHelper.Instance.WriteRemoteUserLog(LogTypeEnum.Info, $"Close Device:{deviceCode} via MQTT success");
						break;
					}
				}
			}
			catch (Exception e)
			{
				LogFileHelper.Instance.WriteRemoteUserLog(LogTypeEnum.Error, $"Close Device:{deviceCode} via MQTT with Exception:{e.Message}");
			}
		}
		/// <summary>
		/// Returns false when tapIp does not parse, e.g. while it is still empty. The target's ARP
		/// cache entry is deleted first so SendARP asks the network instead of the cache.
		/// </summary>
		private bool IsIpConflict(IPAddress targetIp)
		{
			// Args
			byte[] macAddr = new byte[6];
			int macLength = macAddr.Length;
			IPAddress.TryParse(tapIp, out var tapInterfaceIpAddr);
			if (tapInterfaceIpAddr == null)
			{
				return false;
			}
			var deletePsi = new ProcessStartInfo
			{
				FileName = Path.Combine(Environment.SystemDirectory, "arp"),
				Arguments = "-d " + targetIp.ToString(),
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true,
			};
			using (var p = Process.Start(deletePsi))
			{
				p.WaitForExit();
			}
			ArpResultEnum ret = (ArpResultEnum)SendARP(BitConverter.ToInt32(targetIp.GetAddressBytes(), 0),
														BitConverter.ToInt32(tapInterfaceIpAddr.GetAddressBytes(), 0),
														macAddr,
														ref macLength);

			bool isReallyConflict = false;

			// BAD_NET_NAME means no reply, so the address is free; NO_ERROR with a non-zero MAC
			// means it is taken; unreachable throws; any other code counts as a conflict.
			switch (ret)
			{
				case ArpResultEnum.ERROR_BAD_NET_NAME:
					isReallyConflict = false;
					break;
				case ArpResultEnum.NO_ERROR:
					isReallyConflict = !macAddr.All(b => b == 0);
					break;
				case ArpResultEnum.ERROR_NETWORK_UNREACHABLE:
					throw SimicasClientException.SIMICAS_EXCEPTION.VpnOpenFail;
				case ArpResultEnum.ERROR_GEN_FAILURE:
				default:
					isReallyConflict = true;
					break;
			}
			return isReallyConflict;
		}

		/// <summary>
		/// Same ARP procedure as IsIpConflict but returns the MAC bytes; they stay all zero when
		/// tapIp does not parse or no reply arrives, since the SendARP result is not checked.
		/// </summary>
		private byte[] GetIpMac(IPAddress targetIp)
		{
			byte[] mac = new byte[6];
			int macLength = mac.Length;
			IPAddress.TryParse(tapIp, out var tapIpAddr);
			if (tapIpAddr == null)
			{
				return mac;
			}
			var deletePsi = new ProcessStartInfo()
			{
				FileName = Path.Combine(Environment.SystemDirectory, "arp"),
				Arguments = $"-d " + targetIp.ToString(),
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true,
			};
			using (var p = Process.Start(deletePsi))
			{
				p.WaitForExit();
			}
			var ret = SendARP(BitConverter.ToInt32(targetIp.GetAddressBytes(), 0),
							  BitConverter.ToInt32(tapIpAddr.GetAddressBytes(), 0),
							  mac,
							  ref macLength);
			return mac;
		}


		/// <summary>
		/// Finds the TAP interface index, collects route delete commands for default routes whose
		/// interface column equals tapIp, runs them, then returns the host reachability check;
		/// exceptions are logged and give false.
		/// </summary>
		private static async Task<bool> RouteChange(string lanIp, string plc1Ip, string plc2Ip, string plc3Ip, string plc4Ip, string tapIp)
		{
			try
			{
				var findAdapters = CommandHelper.GenPsi($"netsh interface ipv4 show interface");
				//Win10 have bug with english openvpn Interface. has to find correct name.
				string name = string.Empty;
				using (var p = Process.Start(findAdapters))
				{
					while (!p.StandardOutput.EndOfStream)
					{
						var r = p.StandardOutput.ReadLine();
						if (string.IsNullOrEmpty(r))
							continue;
						if (r.Contains("OpenVPN TAP-Windows6"))
						{
							// The first token of a netsh interface row is the Idx column, which
							// route delete takes after if.
							name = r.Split(' ').Where(c => !string.IsNullOrEmpty(c)).ToArray()[0];
							break;
						}
					}
				}
				// Clear route table about tap do not access device ip
				var removeRouteCommands = new List<string>();
				using (var p = Process.Start(CommandHelper.GenPsiForceEn("route print")))
				{
					while (!p.StandardOutput.EndOfStream)
					{
						var r = p.StandardOutput.ReadLine();
						if (!string.IsNullOrEmpty(r) && r.Contains("On-link"))
						{
							r = r.Replace("On-link", "0.0.0.0");
						}
						// After the IPv4 Route Table header, skips the separator, Active Routes
						// and column header lines and checks the first route row.
						if (!string.IsNullOrEmpty(r) && r.Contains("IPv4 Route Table"))
						{
							p.StandardOutput.ReadLine();
							p.StandardOutput.ReadLine();
							p.StandardOutput.ReadLine();
							r = p.StandardOutput.ReadLine();
							var route = r.Split(' ');
							route = route.Where(c => !string.IsNullOrEmpty(c)).ToArray();
							if (string.Equals(route[3], tapIp) && string.Equals(route[0], "0.0.0.0"))
							{
								removeRouteCommands.Add($"route delete {route[0]} mask {route[1]} if {name}");
							}
							continue;
						}
						if (!string.IsNullOrEmpty(r) && r.ToCharArray().All(c => char.IsDigit(c) || c == '.' || c == ' '))
						{
							var route = r.Split(' ');
							route = route.Where(c => !string.IsNullOrEmpty(c)).ToArray();
							if (string.Equals(route[3], tapIp) && string.Equals(route[0], "0.0.0.0"))
							{
								removeRouteCommands.Add($"route delete {route[0]} mask {route[1]} if {name}");
							}
							continue;
						}
						// Persistent routes are not scanned; the rest of the output is drained so
						// the process can exit.
						if (!string.IsNullOrEmpty(r) && r.Contains("Persistent Routes"))
						{
							p.StandardOutput.ReadToEnd();
							break;
						}
						if (p.StandardOutput.EndOfStream)
						{
							break;
						}
					}
					p.WaitForExit();
				}
				if (removeRouteCommands.IsEmpty())
				{
					return await SimicasHttpClientExtension.IsNetworkAvailable(SimicasHttpClient.Instance.Host, 5, 10);
				}
				for (var i = 0; i < removeRouteCommands.Count; i++)
				{
					CommandHelper.ExecuteCommandNoException(removeRouteCommands[i]);
				}
				return await SimicasHttpClientExtension.IsNetworkAvailable(SimicasHttpClient.Instance.Host, 5, 10);
			}
			catch (Exception e)
			{
				var exInfo = $"Tap change ip to {tapIp}, fail with error: {e.Message} {e.StackTrace}";
				LogFileHelper.Instance.WriteRemoteUserLog(LogTypeEnum.Error, exInfo);
			}
			return false;
		}

		/// <summary>
		/// Lazily yields each host address of the subnet, without network and broadcast, in random
		/// order; since it is lazy, the caller's break stops the draws early.
		/// </summary>
		private static IEnumerable<IPAddress> GetSubnetCollection(IPAddress lanIpAddr, IPAddress subnetMask)
		{
			// Convert IP and subnet mask to byte arrays
			byte[] ipBytes = lanIpAddr.GetAddressBytes();
			byte[] subnetBytes = subnetMask.GetAddressBytes();

			// Compute start and end of the range
			byte[] startBytes = new byte[ipBytes.Length];
			byte[] endBytes = new byte[ipBytes.Length];
			for (int i = 0; i < ipBytes.Length; i++)
			{
				startBytes[i] = (byte)(ipBytes[i] & subnetBytes[i]);
				endBytes[i] = (byte)(ipBytes[i] | ~subnetBytes[i]);
			}

			uint start = BitConverter.ToUInt32(startBytes.Reverse().ToArray(), 0) + 1;
			uint end = BitConverter.ToUInt32(endBytes.Reverse().ToArray(), 0) - 1;
			int length = (int)(end - start) + 1; // count of all possible IP addresses in the range
			List<uint> numbers = new List<uint>();

			while (numbers.Count < length) // to avoid duplicates
			{
				byte[] buffer = new byte[4];
				uint randomNumber;
				using (var rng = RandomNumberGenerator.Create()) // new, more secure random number generator
				{
					rng.GetBytes(buffer);
					randomNumber = BitConverter.ToUInt32(buffer, 0);
				}
				// Maps the random value into start..end; draws already taken are discarded, so
				// later yields need more retries.
				uint number = (randomNumber % ((end - start) + 1)) + start;
				if (numbers.Contains(number))
					continue;
				numbers.Add(number);
				yield return new IPAddress(BitConverter.GetBytes(number).Reverse().ToArray());
			}

		}



		/// <summary>
		/// Start vpn service with OpenVPN
		/// </summary>	
		public async Task<bool> Start(VpnCredential vpnuser)
		{
			// Prepares files, starts OpenVPN, waits for the TAP address, then connects and
			// authenticates the management interface; any failure returns false with the
			// credential's ExceptionType set where the exception carries one.
			try
			{
				// Kills every process named openvpn first, including their child processes, which
				// also frees management port 17888.
				await ForceKillProcess();
				#region residual file clear
				// An empty tapIp makes the stdout handler treat the next DHCP line as the initial
				// connect.
				tapName = string.Empty;
				managementClient?.Dispose();
				managementClient = new TcpClient();
				tapIp = string.Empty;
				if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 0, 0))
				{
					// :NoOp is only a batch label, so running up.cmd before FindAndSetTapIp
					// rewrites it does nothing.
					await File.WriteAllTextAsync(UpScriptFilePath, ":NoOp");
				}
				var errorLogPath = Path.Combine(tmpFolder, "vpn_error.log");
				if (!Path.Exists(errorLogPath))
				{
					File.Create(errorLogPath).Dispose();
				}
				var reaminPath = Path.Combine(tmpFolder, "rdaVPNRemain");
				if (!Path.Exists(reaminPath))
				{
					File.Create(reaminPath).Dispose();
				}
				var infoLogPath = Path.Combine(tmpFolder, "vpn_info.log");
				if (!Path.Exists(infoLogPath))
				{
					File.Create(infoLogPath).Dispose();
				}
				var configPath = Path.Combine(tmpFolder, "client.ovpn");
				if (!Path.Exists(configPath))
				{
					File.Create(configPath).Dispose();
				}
				// Set by the stdout handler 10 s after the DHCP line; Start waits up to 90 s for
				// it.
				AutoResetEvent? waitTapReadyTrigger = new AutoResetEvent(false);

				var openVpnBinPath = GetBinFolderFromWindowsRegistery();
				#endregion
				#region Run OpenVPN
				openvpnProcess = new Process();
				openvpnProcess.StartInfo.FileName = openVpnBinPath;
				openvpnProcess.StartInfo.Arguments = $"--dev tap --config \"{configPath}\" --management {MangerHost} {ManagerPort}";
				openvpnProcess.StartInfo.UseShellExecute = false;
				openvpnProcess.StartInfo.RedirectStandardInput = true;
				openvpnProcess.StartInfo.RedirectStandardError = true;
				openvpnProcess.StartInfo.RedirectStandardOutput = true;
				openvpnProcess.StartInfo.CreateNoWindow = true;
				openvpnProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(openVpnBinPath);
				// Each non-empty stderr line is appended to vpn_error.log, reopening the file per
				// line.
				openvpnProcess.ErrorDataReceived += (sender, e) =>
				{

					if (string.IsNullOrEmpty(e.Data))
					{
						return;
					}
					using (StreamWriter writer = new(errorLogPath, true))
					{
						writer.WriteLine(e.Data);
					}
				};

				openvpnProcess.OutputDataReceived += async (sender, e) =>
				{
					// Notified TAP-Windows driver to use a DHCP IP/netmask of 10.8.0.153/255.255.255.0 (DHCP), IPv4 default gateway=10.8.0.1
					if (string.IsNullOrEmpty(e.Data))
					{
						return;
					}
					using (StreamWriter writer = new(infoLogPath, true))
					{
						writer.WriteLine(e.Data);
					}
					if (e.Data.Contains("Notified TAP-Windows driver to set a DHCP IP/netmask of "))
					{
						if (string.IsNullOrEmpty(tapIp))
						{
							tapIp = e.Data.Split("Notified TAP-Windows driver to set a DHCP IP/netmask of ")[1].Split('/')[0];
							await File.WriteAllBytesAsync(configPath, SimicasOpenVpnConsts.EMPTY_CONF);
							File.Delete(configPath);
							// remove management interface password file.
							if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 0, 0))
							{
								await File.WriteAllBytesAsync(ManageMentInterfacePassFilePath, SimicasOpenVpnConsts.EMPTY_CONF);
								File.Delete(Path.Combine(tmpFolder, "mi.txt"));
							}
							await File.WriteAllTextAsync(reaminPath, $"{openvpnProcess.Id}|{currentDeviceCode}|{currentInstanceId}");
						}
						else
						{
							await RouteChange(null, null, null, null, null, tapIp);
							OpenVpnReconnectEvent?.Invoke();
						}
						// Start sets its local to null after waiting, so DHCP lines after startup
						// skip the release.
						if (waitTapReadyTrigger != null)
						{
							await Task.Delay(10000);
							try
							{
								// Start may have stopped waiting and released it meanwhile
								waitTapReadyTrigger?.Set();
							}
							catch (ObjectDisposedException)
							{
							}
						}
					}
					else if (e.Data.Contains("Inactivity timeout (--ping-restart), restarting"))
					{
						// inactivity, notify server vpn status modify
						OpenVpnDisconnectEvent?.Invoke(OPEN_VPN_RSC_MGR?.GetString("vpn_disconnect_msg") ?? string.Empty);
					}

				};
				// Only emptiness is checked; this method writes neither the user name nor the
				// password anywhere.
				if (string.IsNullOrEmpty(vpnuser?.UserName) || string.IsNullOrEmpty(vpnuser?.Password) || string.IsNullOrEmpty(vpnConf))
				{
					throw SimicasClientException.SIMICAS_EXCEPTION.VpnOpenFailDueToInvalidConfig;
				}
				if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 0, 0))
				{
					// input management interface password into file 
					await File.WriteAllTextAsync(ManageMentInterfacePassFilePath, managementPassword);
				}
				// input openvpn configuration into file 
				await File.WriteAllTextAsync(configPath, vpnConf);

				// Started only after the config and password files exist.
				if (!openvpnProcess.Start())
				{
					throw SimicasClientException.SIMICAS_EXCEPTION.VpnOpenFailDueToStartProcessFail;
				}
				openvpnProcess.BeginErrorReadLine();
				openvpnProcess.BeginOutputReadLine();
				// On timeout the process is killed if still running and the credential gets
				// VpnOpenFail.
				var waitResult = await Task.Run(() => waitTapReadyTrigger.WaitOne(TimeSpan.FromSeconds(90)));
				waitTapReadyTrigger.Dispose();
				waitTapReadyTrigger = null;
				if (!waitResult)
				{
					if (!openvpnProcess.HasExited)
					{
						openvpnProcess.Kill();
					}
					vpnuser.ExceptionType = SimicasExceptionTypeEnum.VpnOpenFail;
					return false;
				}

				// Same loopback port as ManagerPort; the first line sent is the password.
				await managementClient.ConnectAsync("127.0.0.1", 17888);
				managementStream = managementClient.GetStream();


				ManagedInterfaceAuth(managementPassword);
				this.isVpnOpen = true;
				vpnuser.ExceptionType = SimicasExceptionTypeEnum.OtherError;
				#endregion
			}
			catch (Exception e)
			{
				LogFileHelper.Instance.WriteRemoteUserLog(e);
				// Only client exceptions carry a type into the credential; other exceptions leave
				// ExceptionType unchanged.
				if (e is SimicasClientException se)
				{
					vpnuser.ExceptionType = se.ExceptionType;
				}
				this.isVpnOpen = false;
				return false;
			}
			finally
			{
				//file have been read. delete it.
				var headerFile = Path.Combine(tmpFolder, "client.ovpn");
				// Success or failure, the config and password files are overwritten with
				// EMPTY_CONF and then deleted.
				if (File.Exists(headerFile))
				{
					await File.WriteAllBytesAsync(headerFile, SimicasOpenVpnConsts.EMPTY_CONF);
					File.Delete(headerFile);
				}
				if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 0, 0) && File.Exists(ManageMentInterfacePassFilePath))
				{
					await File.WriteAllBytesAsync(ManageMentInterfacePassFilePath, SimicasOpenVpnConsts.EMPTY_CONF);
					File.Delete(Path.Combine(tmpFolder, "mi.txt"));
				}
			}
			return true;
		}

		/// <summary>
		/// Collects IPv4 and IPv6 unicast addresses of all interfaces, whatever their status, as
		/// strings for the candidate exclusion.
		/// </summary>
		private static List<string> GetAllNetworkInterfaceIPs()
		{
			var ipAddressList = new List<string>();
			NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

			foreach (NetworkInterface networkInterface in networkInterfaces)
			{
				IPInterfaceProperties ipProperties = networkInterface.GetIPProperties();

				foreach (UnicastIPAddressInformation unicastIpInfo in ipProperties.UnicastAddresses)
				{
					if (unicastIpInfo.Address.AddressFamily == AddressFamily.InterNetwork ||  // IPv4 address
						unicastIpInfo.Address.AddressFamily == AddressFamily.InterNetworkV6) // IPv6 address
					{
						ipAddressList.Add(unicastIpInfo.Address.ToString());
					}
				}
			}

			return ipAddressList;
		}

		/// <summary>
		/// Returns the name of the first Up interface holding exactly that IPv4 string, or empty
		/// when none does.
		/// </summary>
		private static string GetAdapterName(string targetIp)
		{
			NetworkInterface item = null;
			foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (item != null) break;

				if (networkInterface == null)
				{
					continue;
				}
				if (networkInterface.OperationalStatus != OperationalStatus.Up)
				{
					continue;
				}
				if (networkInterface.GetIPProperties()?.UnicastAddresses == null)
				{
					continue;
				}
				if (networkInterface.GetIPProperties()?.UnicastAddresses.Count == 0)
				{
					continue;
				}

				foreach (var ips in networkInterface.GetIPProperties().UnicastAddresses)
				{
					if (ips.Address.AddressFamily == AddressFamily.InterNetwork && targetIp.Equals(ips.Address.ToString()))
					{
						item = networkInterface;
						break;
					}
				}

			}
			if (item == null)
			{
				return string.Empty;
			}
			return item.Name;
		}

		/// <summary>
		/// The reply to the password line is read by SendCommand and discarded.
		/// </summary>
		private void ManagedInterfaceAuth(string password)
		{
			if (managementStream != null)
			{
				SendCommand(managementStream, password);
			}
		}

		/// <summary>
		/// Asks OpenVPN to exit, kills the process recorded in the remain file, deletes up.cmd and
		/// the remain file and resets the session fields; the management stream stays open for
		/// Dispose to close.
		/// </summary>
		public void Shutdown()
		{
			if (managementStream != null)
			{
				byte[] descStatusCmd = Encoding.ASCII.GetBytes("signal SIGTERM\n");
				try
				{
					managementStream.Write(descStatusCmd, 0, descStatusCmd.Length);
				}
				catch (Exception e)
				{
					LogFileHelper.Instance.WriteRemoteUserLog(e);
				}
			}
			KillRemainProcessSync();
			if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 0, 0) && File.Exists(Path.Combine(tmpFolder, "up.cmd")))
			{
				File.Delete(Path.Combine(tmpFolder, "up.cmd"));
			}
			if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 0, 0) && File.Exists(Path.Combine(tmpFolder, "rdaVPNRemain")))
			{
				File.Delete(Path.Combine(tmpFolder, "rdaVPNRemain"));
			}
			tapIp = string.Empty;
			tapName = string.Empty;
			isVpnOpen = false;
			isTapIpChanged = false;
			hmiIp = IPAddress.None;
			hmiMac = new byte[6];
			currentDeviceCode = string.Empty;
			currentInstanceId = string.Empty;

		}
		/// <summary>
		/// Kills every openvpn process tree only when the NeedKillVPNEvent handler returns true.
		/// </summary>
		public static void KillOpenVPNProcessByUser()
		{
			var remain = Process.GetProcessesByName("openvpn").ToList();
			if (remain.IsNotEmpty() && NeedKillVPNEvent.Invoke())
			{
				remain.ForEach(p => p.Kill(true));
			}
		}
		/// <summary>
		/// Ends every process named openvpn, including child processes, not just the one this class
		/// started.
		/// </summary>
		public static async Task ForceKillProcess()
		{
			var existOpenVpnProcess = Process.GetProcessesByName("openvpn").ToList();
			if (existOpenVpnProcess != null || existOpenVpnProcess.Count > 0)
			{
				await Task.Run(() => existOpenVpnProcess.ForEach(p => p.Kill(true)));
			}

		}
		public void DeleteRemainFile()
		{
			var reaminPath = Path.Combine(tmpFolder, "rdaVPNRemain");

			if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 0, 0) && File.Exists(reaminPath))
			{
				File.Delete(reaminPath);
			}

		}
		/// <summary>
		/// Reads the remain file left by an earlier run, pid|device|instance, returns [device,
		/// instance] (both null without a file), and kills only the openvpn process with that pid;
		/// errors are logged.
		/// </summary>
		public static async Task<string[]> KillRemainProcess()
		{
			string[] returnValue = new string[2];
			try
			{
				var existOpenVpnProcess = Process.GetProcessesByName("openvpn").ToList();
				if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 0, 0))
				{
					var lastTimePath = Path.Combine(Path.Combine(Path.GetTempPath(), $"A65C876A-C9B9-4D23-AB90-767845BCB611"), "rdaVPNRemain");
					int remainProcessId = -1;
					if (Path.Exists(lastTimePath))
					{
						var content = File.ReadAllText(lastTimePath);
						returnValue[0] = content.Split("|")[1];
						returnValue[1] = content.Split("|")[2];
						int.TryParse(content.Split("|")[0], out var processId);
						remainProcessId = processId;
					}
					existOpenVpnProcess = existOpenVpnProcess.Where(p => remainProcessId.Equals(p.Id)).ToList();
					if (existOpenVpnProcess.IsNotEmpty())
					{
						await Task.Run(() => existOpenVpnProcess.ForEach(p => p.Kill(true)));
					}
				}
			}
			catch (Exception e)
			{
				var exInfo = $"Try to kill remain openvpn process fail: {e.Message} {e.StackTrace}";
				LogFileHelper.Instance.WriteRemoteUserLog(LogTypeEnum.Error, exInfo);
			}
			return returnValue;
		}
		/// <summary>
		/// Synchronous form used by Shutdown; it reads only the pid and returns nothing.
		/// </summary>
		public static void KillRemainProcessSync()
		{
			try
			{
				var existOpenVpnProcess = Process.GetProcessesByName("openvpn").ToList();
				if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 0, 0))
				{
					var lastTimePath = Path.Combine(Path.Combine(Path.GetTempPath(), $"A65C876A-C9B9-4D23-AB90-767845BCB611"), "rdaVPNRemain").Split("|")[0];
					int remainProcessId = -1;
					if (Path.Exists(lastTimePath))
					{
						int.TryParse(File.ReadAllText(lastTimePath).Split("|")[0], out var processId);
						remainProcessId = processId;
					}
					existOpenVpnProcess = existOpenVpnProcess.Where(p => remainProcessId.Equals(p.Id)).ToList();
					if (existOpenVpnProcess != null || existOpenVpnProcess.Count > 0)
					{
						existOpenVpnProcess.ForEach(p => p.Kill(true));
					}
				}
			}
			catch (Exception e)
			{
				var exInfo = $"Try to kill remain openvpn process fail: {e.Message} {e.StackTrace}";
				LogFileHelper.Instance.WriteRemoteUserLog(LogTypeEnum.Error, exInfo);
			}
		}


		#region debug interface
		/// <summary>
		/// Raised on a ping-restart line, with the localized disconnect message.
		/// </summary>
		internal static event EventsSignature.VpnDisconnectHandler OpenVpnDisconnectEvent;
		/// <summary>
		/// Raised for DHCP lines after the first, once routes have been reapplied.
		/// </summary>
		internal static event EventsSignature.VpnReconnectHandler OpenVpnReconnectEvent;
		/// <summary>
		/// Receives every broadcast model together with the decision to tear the session down.
		/// </summary>
		internal static event EventsSignature.DeviceVpnOpDisable DeviceVpnOpStateEvent;
		/// <summary>
		/// Asked before KillOpenVPNProcessByUser kills anything; its return value decides.
		/// </summary>
		internal static event EventsSignature.ForceKillVPNEvent NeedKillVPNEvent;

		/// <summary>
		/// Execute custom command
		/// </summary>
		public string CustomCommand(string command)
		{
			// Returns empty while the management interface is not connected.
			if (managementStream != null)
			{
				return SendCommand(managementStream, command);
			}
			return string.Empty;
		}
		/// <summary>
		/// Reply text OpenVPN's management interface sends for a command it does not recognise.
		/// </summary>
		private static string UNKNOWN_COMMAND = "ERROR: unknown command, enter 'help' for more options";
		/// <summary>
		/// Writes the command line, waits 1 s, sends a blank line if nothing arrived and waits
		/// another second, and returns empty if still silent. It reads only the bytes available at
		/// that moment; an unknown-command reply causes one resend, whose reply is returned. The
		/// caller's thread blocks for 1 to 3 s.
		/// </summary>
		private static string SendCommand(NetworkStream stream, string command)
		{
			byte[] writeBuffer = Encoding.ASCII.GetBytes(command + '\n');
			stream.Write(writeBuffer, 0, writeBuffer.Length);
			Thread.Sleep(1000);
			if (!stream.DataAvailable || stream.Socket.Available == 0)
			{
				byte[] writeBuffer2 = Encoding.ASCII.GetBytes("" + '\n');
				stream.Write(writeBuffer2, 0, writeBuffer2.Length);

				Task.Delay(1000).Wait();
				if (!stream.DataAvailable || stream.Socket.Available == 0)
				{
					return string.Empty;
				}
			}
			var readBytes = new byte[stream.Socket.Available];
			var length = stream.Read(readBytes, 0, readBytes.Length);
			if (Encoding.ASCII.GetString(readBytes, 0, length).Contains(UNKNOWN_COMMAND))
			{
				stream.Write(writeBuffer, 0, writeBuffer.Length);
				Thread.Sleep(1000);
				readBytes = new byte[stream.Socket.Available];
				length = stream.Read(readBytes, 0, readBytes.Length);
				Encoding.ASCII.GetString(readBytes, 0, length);
			}
			return Encoding.ASCII.GetString(readBytes, 0, length);
		}

		#endregion
	}
}
