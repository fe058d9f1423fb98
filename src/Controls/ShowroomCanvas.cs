// SCAFFOLD: replaced by issues 8 and 9's real control.
using System.Windows;

namespace BRIREREL.Controls;

public class ShowroomCanvas : FrameworkElement
{
}
