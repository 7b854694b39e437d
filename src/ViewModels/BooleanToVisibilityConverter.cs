/*
 * Maps true to Visible, and false or a non-bool value to Collapsed.
 */
using System.Windows;

namespace ModbusTool.ViewModels
{
    public sealed class BooleanToVisibilityConverter : BooleanConverter<Visibility>
    {
        public BooleanToVisibilityConverter() : base(Visibility.Visible, Visibility.Collapsed) { }
    }
}
