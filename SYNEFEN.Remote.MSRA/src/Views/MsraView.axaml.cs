/*
 * Avalonia user control whose constructor loads its paired XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SYNEFEN.Remote.MSRA.Views;

public partial class MsraView : UserControl
{
    public MsraView()
    {
        // Builds the XAML-defined child controls before anything can use them.
        InitializeComponent();
    }
}
