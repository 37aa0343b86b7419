// Starts the HMI panel transfer-server stand-in: SmartLinePanel [address], HTTPS on port 5001 (default 127.0.0.1)
using System.Net;
using System.Security.Cryptography.X509Certificates;

var address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
using var ca = X509Certificate2.CreateFromPemFile(Path.Combine(AppContext.BaseDirectory, "ca.crt"), Path.Combine(AppContext.BaseDirectory, "ca.key"));
await using var panel = await Stubs.SmartLinePanel.StartAsync(address, ca);
Console.WriteLine($"SmartLine panel stand-in: https://{address}:{Stubs.SmartLinePanel.PORT}/login, certificate issued by ca.crt. Ctrl+C ends it.");
await panel.WaitForShutdownAsync();
