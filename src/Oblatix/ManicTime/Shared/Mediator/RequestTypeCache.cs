using System.Collections.Concurrent;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// Finds a request class by its name among the loaded classes that carry a UiRequest attribute.
/// </summary>
public class RequestTypeCache
{
    private readonly ConcurrentDictionary<string, Type?> _types = new();

    public Type? GetType(string requestName) => _types.GetOrAdd(requestName, name => AppDomain.CurrentDomain.GetAssemblies()
        .Where(a => !a.IsDynamic)
        .SelectMany(a => a.GetExportedTypes())
        .FirstOrDefault(a => a.Name == name && a.IsDefined(typeof(UiRequestAttribute), false)));
}
