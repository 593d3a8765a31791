namespace Oblatix.ManicTime.Shared.Ui;

/// <summary>
/// Marks a request class that the UI posts, with who may post it.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class UiRequestAttribute : Attribute
{
    public UiRequestAttribute(UiRequestAccess access)
    {
        Access = access;
    }

    public UiRequestAccess Access { get; }
}
