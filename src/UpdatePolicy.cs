/*
 * Chooses one update from candidates gathered from several sources, after validating each and
 * refusing when sources disagree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace JALLAZO.Core;
public sealed record ReleaseCandidate(
    string Source, string Version, string SHA256, long Length, bool NasPreferred = false);
public static class UpdatePolicy
{
    public static ReleaseCandidate Highest(IEnumerable<ReleaseCandidate> candidates)
    {
        var all = candidates.ToArray();
        if (all.Length == 0) throw new IOException("No valid update candidates.");
        foreach (var item in all)
        {
            _ = VersionPolicy.Parse(item.Version);
            // Lengths must fall between 10,000 and 200,000,000 bytes, and the hash must be exactly
            // 64 hex digits in either case.
            if (item.Length < 10_000 || item.Length > 200_000_000
                || item.SHA256 is null || item.SHA256.Length != 64 || !item.SHA256.All(Uri.IsHexDigit))
                throw new IOException("Invalid update metadata.");
        }
        // On equal versions, true sorts above false, so a NasPreferred candidate wins.
        var best = all
            .OrderByDescending(x => VersionPolicy.Parse(x.Version))
            .ThenByDescending(x => x.NasPreferred)
            .First();
        // Two entries for version 2.1.0 with different hashes refuse the whole update, even if an
        // older version agrees.
        if (all.Any(x => VersionPolicy.Parse(x.Version) == VersionPolicy.Parse(best.Version)
            && (!x.SHA256.Equals(best.SHA256, StringComparison.OrdinalIgnoreCase) || x.Length != best.Length)))
            throw new IOException("Sources disagree on the bytes of the same JALLAZO version. Update refused.");
        return best;
    }
}
