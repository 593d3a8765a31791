namespace Oblatix.ManicTime.Shared.Ui;

public enum UiRequestAccess
{
    Anonymous,
    Authenticated,
}
