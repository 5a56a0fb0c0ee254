/*
 * Tests how the cleanup engine and path guard behave on real files in a throwaway temp folder.
 * Scan tests check rule matching, root validation and cancellation. Delete tests hand-build plans
 * with Planned and Plan to check that the engine refuses forged, incomplete or expired plans,
 * skips changed or escaped files, and reports cancellation.
 */
namespace JALLAZO.Core.Tests;

public class CleanupEngineTests
{
    private const string NoIdentity = "Windows file identity is required.";
    private readonly CleanupEngine engine = new();

    private static CleanupRule Rule(params string[] roots) => new("logs", "Old logs", roots, true, [".log"], null, 30);

    /// <summary>
    /// Captures the file's current length and write time so the entry matches the file on disk
    /// until a test changes one or the other.
    /// </summary>
    private static PlannedFile Planned(string root, string path)
    {
        var info = new FileInfo(path);
        return new("logs", root, path, info.Length, info.LastWriteTimeUtc, 1, 1);
    }

    /// <summary>
    /// Marks the plan complete and dated now, so it is neither truncated nor expired unless a test
    /// alters these with a with-expression.
    /// </summary>
    private static CleanupPlan Plan(params PlannedFile[] files) => new(DateTime.UtcNow, files, [], true);

    /// <summary>
    /// Collects every progress report in order, so a test can compare the list of reports directly.
    /// </summary>
    private sealed class Recorder : List<string>, IProgress<string>
    {
        public void Report(string value) => Add(value);
    }

    [Fact]
    public void Scan_brings_old_files_of_the_rule_extension_to_the_identity_step()
    {
        using var temp = new TempFolder();
        // The upper-case extension is expected to match, c.txt fails the extension, and d.log at
        // 29 days is younger than the rule's 30-day limit.
        var top = temp.Write("a.LOG", 40);
        var nested = temp.Write("sub/b.log", 40);
        temp.Write("c.txt", 40);
        temp.Write("d.log", 29);
        var progress = new Recorder();

        var plan = engine.Scan([Rule(temp.Root)], CancellationToken.None, progress);

        // The matching files are expected to land among the issues with the identity message, not
        // among the planned files.
        Assert.Empty(plan.Files);
        Assert.True(plan.Complete);
        // Sorted with an ordinal comparer because the order in which files are visited is not
        // fixed.
        Assert.Equal(new[] { new ScanIssue(top, NoIdentity), new ScanIssue(nested, NoIdentity) },
            plan.Issues.OrderBy(i => i.Path, StringComparer.Ordinal));
        // One report per rule, carrying the rule's display name.
        Assert.Equal(["Old logs"], progress);
    }

    [Fact]
    public void Scan_honours_recursion_and_file_name_patterns()
    {
        using var temp = new TempFolder();
        var keep = temp.Write("keep.log", 40);
        temp.Write("drop.log", 40);
        temp.Write("sub/keep.log", 40);

        // With recursion off, sub/keep.log is expected to be left out, and drop.log fails the name
        // pattern.
        var plan = engine.Scan([Rule(temp.Root) with { Recursive = false, FileNamePatterns = ["keep*"] }],
            CancellationToken.None);

        Assert.Equal([new ScanIssue(keep, NoIdentity)], plan.Issues);
    }

    [Fact]
    public void Scan_reports_links_and_bad_roots_skips_missing_roots_and_stops_when_cancelled()
    {
        using var temp = new TempFolder();
        var link = Path.Combine(temp.Root, "link.log");
        // The link has a .log name but points at a .txt file in a subfolder, so only the link
        // itself can match the rule.
        File.CreateSymbolicLink(link, temp.Write("out/target.txt", 40));

        var plan = engine.Scan([Rule(temp.Root, "/", "relative", Path.Combine(temp.Root, "missing"))],
            CancellationToken.None);

        // The missing root adds no issue, while "/" and the relative path each add one, in the
        // order the roots were given.
        Assert.Equal([
            new ScanIssue(link, "Link/cloud placeholder excluded."),
            new ScanIssue("/", "A drive or share root cannot be a cleanup target."),
            new ScanIssue("relative", "An ordinary absolute folder path is required.")], plan.Issues);
        // A token that is already cancelled makes Scan throw instead of returning a partial plan.
        Assert.ThrowsAny<OperationCanceledException>(
            () => engine.Scan([Rule(temp.Root)], new CancellationToken(true)));
    }

    [Fact]
    public void Delete_brings_an_unchanged_approved_file_to_the_native_delete()
    {
        using var temp = new TempFolder();
        var file = Planned(temp.Root, temp.Write("a.log", 40));

        var result = engine.Delete(Plan(file), [file], CancellationToken.None);

        // The file counts as skipped, with nothing deleted, and the file stays on disk.
        Assert.Equal(new CleanupResult(0, 0, 1, result.Issues), result);
        Assert.Equal([new ScanIssue(file.Path, "Deletion is available only on Windows.")], result.Issues);
        Assert.True(File.Exists(file.Path));
    }

    [Fact]
    public void Delete_skips_changed_files_and_paths_outside_their_root()
    {
        using var temp = new TempFolder();
        var changed = Planned(temp.Root, temp.Write("a.log", 40));
        File.AppendAllText(changed.Path, "more");
        // The root "a" is a string prefix of "a2", so this entry passes only if the guard compares
        // whole path segments.
        var escaped = Planned(Path.Combine(temp.Root, "a"), temp.Write("a2/x.log", 40));

        var result = engine.Delete(Plan(changed, escaped), [changed, escaped], CancellationToken.None);

        Assert.Equal(2, result.Skipped);
        Assert.Equal([
            new ScanIssue(changed.Path, "File changed since analysis; analyze again."),
            new ScanIssue(escaped.Path, "Target escaped the approved folder.")], result.Issues);
    }

    [Fact]
    public void Delete_refuses_forged_entries_truncated_and_expired_plans()
    {
        using var temp = new TempFolder();
        var file = Planned(temp.Root, temp.Write("a.log", 40));

        // Changing FileId makes the approved entry differ from the plan's copy, so it is rejected
        // as forged.
        Assert.Throws<IOException>(() => engine.Delete(Plan(file), [file with { FileId = 2 }], CancellationToken.None));
        Assert.Throws<IOException>(() => engine.Delete(Plan(file) with { Complete = false }, [file], CancellationToken.None));
        // At 31 minutes old the plan is expected to be refused as expired, and the file must still
        // exist after all three calls.
        Assert.Throws<IOException>(() => engine.Delete(
            Plan(file) with { CreatedUtc = DateTime.UtcNow.AddMinutes(-31) }, [file], CancellationToken.None));
        Assert.True(File.Exists(file.Path));
    }

    [Fact]
    public void Delete_ends_with_a_cancelled_issue_and_nothing_counted()
    {
        using var temp = new TempFolder();
        var file = Planned(temp.Root, temp.Write("a.log", 40));

        // The cancelled token gives a result, not an exception, with a single issue and zero
        // counts.
        var result = engine.Delete(Plan(file), [file], new CancellationToken(true));

        Assert.Equal((0, 0L, 0), (result.Deleted, result.Bytes, result.Skipped));
        Assert.StartsWith("Cancelled", Assert.Single(result.Issues).Reason);
    }

    [Fact]
    public void PathGuard_refuses_roots_siblings_and_linked_ancestors()
    {
        using var temp = new TempFolder();
        // A path with the \\?\ prefix is refused as a root.
        Assert.Throws<IOException>(() => PathGuard.Root(@"\\?\C:\Temp"));
        Assert.Throws<IOException>(() => PathGuard.Child(Path.Combine(temp.Root, "a"), Path.Combine(temp.Root, "a2", "x")));

        var real = Directory.CreateDirectory(Path.Combine(temp.Root, "real")).FullName;
        var link = Path.Combine(temp.Root, "link");
        Directory.CreateSymbolicLink(link, real);
        // The target lies under a symbolic-link folder, so the guard refuses it even though the
        // path sits under the root as text.
        var error = Assert.Throws<IOException>(() => PathGuard.Child(temp.Root, Path.Combine(link, "x.log")));
        Assert.StartsWith("Reparse points", error.Message);
    }
}
