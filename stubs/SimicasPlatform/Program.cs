// Starts the SIMICAS platform stand-in: SimicasPlatform <httpPort> <mqttPort> [data.json]
await using var platform = await Stubs.SimicasPlatform.StartAsync(int.Parse(args[0]), int.Parse(args[1]), args.Length > 2 ? args[2] : null);
Console.WriteLine($"SIMICAS platform stand-in: HTTP http://127.0.0.1:{args[0]}, MQTT 127.0.0.1:{args[1]}. Ctrl+C ends it.");
await platform.WaitForShutdownAsync();
