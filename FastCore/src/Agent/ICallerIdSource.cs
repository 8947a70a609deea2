/*
 * Reports whether it is attached, and runs until its cancellation token is cancelled.
 */
namespace Fast.Core.Agent;

public interface ICallerIdSource
{
    bool Attached { get; }

    Task Run(CancellationToken cancellation);
}
