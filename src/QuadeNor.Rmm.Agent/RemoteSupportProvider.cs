/*
 * Declares a cancellable async contract for reading status, running a string command, and setting
 * a password.
 */
namespace QuadeNor.Rmm.Agent;

public interface RemoteSupportProvider
{
    Task<Contracts.RemoteSupportStatus> Status(CancellationToken ct);
    Task Manage(string command, CancellationToken ct);
    Task SetPassword(string password, CancellationToken ct);
}
