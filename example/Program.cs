// Usage: dotnet run --project example -- <station> <volume mL> <temperature °C>
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Midelia;

Int32 siteId = Int32.Parse(args[0]), volume = Int32.Parse(args[1]), temperature = Int32.Parse(args[2]);
// AddJsonFile without the optional flag throws when appsettings.json is missing from the output
// directory.
IConfiguration config = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
using ServiceProvider provider = new ServiceCollection()
  .AddSingleton(config)
  .AddLogging(logging => logging.AddConsole())
  .AddSingleton<TA11622Service>()
  .BuildServiceProvider();
TA11622Service hotWater = provider.GetRequiredService<TA11622Service>();

Console.WriteLine($"GetVersion: {hotWater.GetVersion(siteId, out Int32 version)} {version}");
Console.WriteLine($"GetWorkStatus: {hotWater.GetWorkStatus(siteId, out TA11622Service.WorkStatus status)} {status}");
Console.WriteLine($"GetMachineState: {hotWater.GetMachineState(siteId, out TA11622Service.MachineState state)} {state}");
Console.WriteLine($"GetMachineFault: {hotWater.GetMachineFault(siteId, out TA11622Service.MachineFault fault)} {fault}");
Console.WriteLine($"SetDispense({volume} mL, {temperature} °C): {hotWater.SetDispense(siteId, volume, temperature)}");
// volume and temperature are overwritten with what the unit reports, which can differ from the
// arguments: the tests read 3000 mL at 120 °C back as 2550 and 100.
Console.WriteLine($"GetDispense: {hotWater.GetDispense(siteId, out volume, out temperature)} {volume} mL {temperature} °C");
Console.WriteLine($"GetWorkStatus: {hotWater.GetWorkStatus(siteId, out status)} {status}");
Console.WriteLine($"StopDispense: {hotWater.StopDispense(siteId)}");
// Reading the status before and after StopDispense shows whether the dispense ended.
Console.WriteLine($"GetWorkStatus: {hotWater.GetWorkStatus(siteId, out status)} {status}");
