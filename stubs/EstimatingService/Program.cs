// Stand-in for the estimating web service: starts EstimatingServer on 127.0.0.1 at the port given
// as the first argument (5080 when none) and serves until it is stopped.
using System;
using System.Threading;
using EstimatingService;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
using var server = new EstimatingServer(port);
Console.WriteLine($"Estimating service stand-in listening on {server.Url}");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
stop.Wait();
