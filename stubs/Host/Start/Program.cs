// Stands in for the phone app's launcher (MainActivity): initialises the platform stand-in, makes App, and runs
// the text screen on standard input and output. Data folder: MT_DATA (default ./data).
using System;
using MobileTechnician;
using PhoneHost;

var data = Environment.GetEnvironmentVariable("MT_DATA");
Platform.Init(string.IsNullOrEmpty(data) ? "data" : data);
Host.Run(() => new App(), Console.In, Console.Out);
