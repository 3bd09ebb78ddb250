// The host example: plays Unity's part and no more. It creates the start, calls Start,
// then Update about sixty times a second, and OnApplicationQuit on Ctrl+C.
using System;
using System.Threading;

var server = new ServerManager();
server.Start();

var quit = new ManualResetEventSlim();
Console.CancelKeyPress += (sender, e) =>
{
  e.Cancel = true;
  quit.Set();
};
while (!quit.Wait(16))
{
  server.Update();
}

server.OnApplicationQuit();
