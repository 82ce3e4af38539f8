using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SYNEFEN.Remote.MSRA.Views;

public class MsraView : UserControl
{
    public MsraView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// loadXaml false skips loading, leaving the view without its declared controls.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
