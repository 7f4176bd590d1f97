// Stand-in for the outside hosts the mod calls (Supabase REST/storage/functions, Twitch OAuth and
// Helix); not the real services. Runs the in-memory server until Ctrl+C, SIGTERM or stdin closes.
using System.Runtime.InteropServices;
using WorldOfRim.Stubs.Backend;

int port = int.TryParse(Environment.GetEnvironmentVariable("WORLDOFRIM_BACKEND_PORT"), out var p) ? p : BackendServer.DefaultPort;
string seed = args.Length > 0 ? args[0] : BackendServer.DefaultSeedPath;

using var server = new BackendServer(port, seed);
server.Start();
Console.WriteLine("Backend stand-in listening on " + server.BaseUrl + " (seed: " + seed + ")");
Console.WriteLine("Point the mod at it with " + BackendRedirect.EnvVar + "=" + server.BaseUrl);

var done = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
new Thread(() => { while (Console.In.ReadLine() != null) { } done.Set(); }) { IsBackground = true }.Start();

done.Wait();
Console.WriteLine("Backend stand-in stopped.");
