namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// The operations the current caller may perform.
/// </summary>
public class AuthorizationToken(IEnumerable<Operation> operations)
{
    private readonly HashSet<Operation> _operations = [.. operations];

    /// <summary>
    /// Grants no operation.
    /// </summary>
    public static AuthorizationToken NotSet { get; } = new([]);

    public bool IsAuthorized(Operation operation) => _operations.Contains(operation);

    /// <exception cref="UnauthorizedAccessException">The operation is not granted.</exception>
    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
        {
            throw new UnauthorizedAccessException($"Operation {operation} is not authorized.");
        }
    }
}
