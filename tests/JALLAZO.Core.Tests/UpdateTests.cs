/*
 * Tests update selection and version comparison. UpdatePolicy.Highest picks one release from
 * several sources: it refuses the whole set if any entry is malformed or if sources offering the
 * same version disagree on hash or length, and it favours the NAS entry among equal versions.
 * Version strings compare as numbers, and StartupUpdateGate runs its check once under concurrent
 * callers.
 */
namespace JALLAZO.Core.Tests;

public class UpdateTests
{
    private const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// The default length of 50,000 and the 64-character hash pass validation, so each test changes
    /// only the field it exercises.
    /// </summary>
    private static ReleaseCandidate Candidate(string source, string version, string hash = Hash, long length = 50_000,
        bool nasPreferred = false) => new(source, version, hash, length, nasPreferred);

    [Fact]
    public void Highest_picks_the_highest_version()
    {
        // Numeric comparison makes 1.10 higher than 1.9, where text comparison would pick 1.9.
        var best = UpdatePolicy.Highest([Candidate("web", "1.9"), Candidate("nas", "1.10")]);

        Assert.Equal("nas", best.Source);
    }

    [Fact]
    public void Highest_prefers_the_nas_among_equal_versions_and_refuses_disagreeing_sources()
    {
        var best = UpdatePolicy.Highest([Candidate("web", "2.0"), Candidate("nas", "2.0.0.0", Hash.ToUpperInvariant(), nasPreferred: true)]);
        Assert.Equal("nas", best.Source);

        // Replacing the hash's last character with '0' gives a different hash for the same
        // version, so the sources disagree.
        Assert.Throws<IOException>(() => UpdatePolicy.Highest([Candidate("web", "2.0"), Candidate("nas", "2.0", Hash[..^1] + "0")]));
        Assert.Throws<IOException>(() => UpdatePolicy.Highest([Candidate("web", "2.0"), Candidate("nas", "2.0", length: 50_001)]));
    }

    [Fact]
    public void Highest_rejects_an_empty_set_and_any_set_with_one_bad_entry()
    {
        Assert.Throws<IOException>(() => UpdatePolicy.Highest([]));
        // Lengths of 9,999 and 200,000,001, a 63-character hash, a non-hex character and a
        // non-numeric version are each refused, even beside a valid 3.0 entry.
        foreach (var bad in new[]
        {
            Candidate("nas", "1.0", length: 9_999), Candidate("nas", "1.0", length: 200_000_001),
            Candidate("nas", "1.0", Hash[..63]), Candidate("nas", "1.0", Hash[..63] + "g"), Candidate("nas", "one"),
        })
            Assert.Throws<IOException>(() => UpdatePolicy.Highest([Candidate("web", "3.0"), bad]));
    }

    [Fact]
    public void IsNewer_compares_versions_by_number()
    {
        Assert.True(VersionPolicy.IsNewer("1.10", "1.9"));
        Assert.False(VersionPolicy.IsNewer("1.2", "1.2.0.0"));
        Assert.Throws<IOException>(() => VersionPolicy.IsNewer("1.x", "1.0"));
    }

    [Fact]
    public async Task StartupUpdateGate_runs_the_check_once_under_concurrent_calls()
    {
        var gate = new StartupUpdateGate();
        var runs = 0;

        // The 50 ms delay keeps the first run in progress while the other 49 calls arrive, so a
        // run counted twice would show as runs greater than 1.
        await Task.WhenAll(Enumerable.Range(0, 50).Select(_ => Task.Run(() => gate.RunOnceAsync(async () =>
        {
            Interlocked.Increment(ref runs);
            await Task.Delay(50);
        }))));

        Assert.Equal(1, runs);
        await Assert.ThrowsAsync<ArgumentNullException>(() => new StartupUpdateGate().RunOnceAsync(null!));
    }
}
