// Stand-in for the WPF enum System.Windows.FlowDirection, which the Linux tests cannot reference:
// LocalizationService.FlowDirection returns it.
namespace System.Windows;

public enum FlowDirection
{
    LeftToRight,
    RightToLeft
}
