using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Keeps the current <see cref="UserContext"/> per asynchronous flow. A scope set inside an async
/// method is seen by everything it awaits and is restored to the previous context on dispose.
/// </summary>
public class UserContextAccessor : IUserAccessor, IAuthorizationTokenAccessor, IUserContextScopeFactory
{
    private readonly AsyncLocal<UserContext?> _current = new();

    /// <exception cref="InvalidOperationException">No user context is open.</exception>
    public ServerUser User => _current.Value?.User ?? throw new InvalidOperationException("No user context is open.");

    public AuthorizationToken Token => _current.Value?.Token ?? AuthorizationToken.NotSet;

    public IDisposable Create(UserContext context)
    {
        var scope = new Scope(this, _current.Value);
        _current.Value = context;
        return scope;
    }

    private sealed class Scope(UserContextAccessor accessor, UserContext? previous) : IDisposable
    {
        public void Dispose() => accessor._current.Value = previous;
    }
}
