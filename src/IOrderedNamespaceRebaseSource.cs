/*
 * Adds session-scoped rebase paging, from an after position up to a limit, to change fetching.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CylaVel;

internal interface IOrderedNamespaceRebaseSource : IOrderedChangeSource
{
    Task<NamespaceRebasePage> FetchRebaseAsync(string sessionId, long after, int limit, CancellationToken cancellationToken);
}
