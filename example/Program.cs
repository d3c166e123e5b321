// Scans the files named on the command line with PersonalAvEngine, with no API keys, so no cloud
// service is asked: prints each ScanDecision, then drains the dispatcher once and prints each
// cloud result.
using PersonalAV.Core.Engine;

using var engine = new PersonalAvEngine(startDispatcher: false);
engine.Dispatcher.CheckCompleted += result => Console.WriteLine(result);

foreach (var path in args)
    Console.WriteLine(engine.ScanFile(path));

await engine.Dispatcher.DrainOnceAsync();
