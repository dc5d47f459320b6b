/*
 * Fetches one ChangePage from a cursor, with an optional through bound and a limit.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CylaVel;

internal interface IOrderedChangeSource
{
    Task<ChangePage> FetchAsync(ChangeCursor cursor, long? through, int limit, CancellationToken cancellationToken);
}
