/*
 * Runs a supplied async check at most once per gate; later or concurrent calls return at once
 * without awaiting it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
namespace JALLAZO.Core;
public sealed class StartupUpdateGate
{
    private int started;

    public async Task RunOnceAsync(Func<Task> check)
    {
        ArgumentNullException.ThrowIfNull(check);
        if (Interlocked.Exchange(ref started, 1) != 0) return;
        await check().ConfigureAwait(false);
    }
}
