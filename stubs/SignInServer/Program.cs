// Stand-in for the sign-in server (device sign-in): a small local HTTP server on 127.0.0.1 for runs
// and tests, since the real server cannot be had here. Not part of the product.
//   dotnet run --project stubs/SignInServer -- [--port 5080] [--interval 5] [--expires 600] [--slow-down 5]
// then point the app at it: PELBETEC_SIGNIN_URL=http://127.0.0.1:5080/ (or "serverUrl" in signin.json
// in the app's settings folder). Approve or deny a code at http://127.0.0.1:5080/device.
using PelbeTec.Stubs;

var options = new SignInStandIn.Options();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    var value = int.Parse(args[i + 1]);
    switch (args[i])
    {
        case "--port": options.Port = value; break;
        case "--interval": options.Interval = value; break;
        case "--expires": options.ExpiresIn = value; break;
        case "--slow-down": options.SlowDownStep = value; break;
        default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
    }
}

using var server = SignInStandIn.Start(options);
Console.WriteLine($"Sign-in stand-in listening on {server.BaseAddress}  (approve codes at {server.BaseAddress}device)");
Console.WriteLine($"Point the app at it: PELBETEC_SIGNIN_URL={server.BaseAddress}   Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
return 0;
