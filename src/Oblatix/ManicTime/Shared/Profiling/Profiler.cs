using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Oblatix.ManicTime.Shared.Profiling;

public static class Profiler
{
    /// <summary>
    /// Times a task as an activity that ends when the result is disposed.
    /// </summary>
    public static IDisposable Task([CallerMemberName] string? name = null, object? details = null)
    {
        var activity = new Activity(name ?? nameof(Task));
        if (details != null)
        {
            activity.AddTag("details", details.ToString());
        }

        return activity.Start();
    }
}
