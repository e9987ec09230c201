namespace Oblatix.ManicTime.Server.Security;

public interface IUserContextScopeFactory
{
    /// <summary>
    /// Makes <paramref name="context"/> the current one until the returned scope is disposed.
    /// </summary>
    IDisposable Create(UserContext context);
}
