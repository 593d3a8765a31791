/*
 * Holds a set of authorized operations; duplicates in the input collapse to one, and NotSet
 * authorizes nothing.
 */
namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// The operations a user is authorized for.
/// </summary>
public class AuthorizationToken
{
    private readonly HashSet<Operation> _operations;

    public AuthorizationToken(IEnumerable<Operation> operations)
    {
        _operations = operations.ToHashSet();
    }

    public static AuthorizationToken NotSet { get; } = new([]);

    public bool IsAuthorized(Operation operation) => _operations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
        {
            // UserContextMiddleware catches this exception and ends the request it wraps with
            // status 403.
            throw new UnauthorizedAccessException($"Operation {operation} is not authorized.");
        }
    }
}
