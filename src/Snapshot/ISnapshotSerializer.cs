/*
 * Loads an IDatabase from a snapshot path under Options, and saves an IDatabase to a path.
 */
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Snapshot;

internal interface ISnapshotSerializer
{
    IDatabase FromSnapshot(string snapshotPath, Options compareOptions);

    void ToSnapshot(IDatabase database, string snapshotPath);
}
