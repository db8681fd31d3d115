/*
 * The start: loads the plugin as its host would, places the motor karve, seats the local player at
 * its helm, then plays the player's actions read one a line from standard input (forward, back,
 * run, wait SECONDS), printing what the player sees after each. The argument names the language.
 */
using System;
using MotorKarveExample;

using var host = new MotorKarveHost(args.Length > 0 ? args[0] : "English");
var boat = host.Launch();
Console.WriteLine(host.Report(boat));
for (var line = Console.ReadLine(); line != null; line = Console.ReadLine())
{
    if (line.Trim().Length == 0) continue;
    host.Play(line);
    Console.WriteLine($"> {line.Trim()}");
    Console.WriteLine(host.Report(boat));
}
