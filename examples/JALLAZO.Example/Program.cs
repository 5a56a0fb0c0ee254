/*
 * Scans one folder for files with the given extension older than the given number of days, prints
 * each planned file and issue, then deletes every planned file only when the fourth argument is
 * exactly --delete.
 */
using JALLAZO.Core;

if (args.Length < 3)
{
    Console.WriteLine("usage: JALLAZO.Example <folder> <extension> <days> [--delete]");
    return 1;
}
var engine = new CleanupEngine();
// int.Parse throws on a non-numeric day count, so bad input ends the run with an exception rather
// than the exit code 1.
var rule = new CleanupRule("example", "Example", [args[0]], true, [args[1]], null, int.Parse(args[2]));
var plan = engine.Scan([rule], CancellationToken.None);
foreach (var file in plan.Files) Console.WriteLine($"{file.Path}\t{file.Bytes}");
foreach (var issue in plan.Issues) Console.WriteLine($"{issue.Path}\t{issue.Reason}");
if (args.Length > 3 && args[3] == "--delete")
{
    var result = engine.Delete(plan, plan.Files, CancellationToken.None);
    Console.WriteLine($"deleted {result.Deleted}, bytes {result.Bytes}, skipped {result.Skipped}");
    foreach (var issue in result.Issues) Console.WriteLine($"{issue.Path}\t{issue.Reason}");
}
return 0;
