namespace SYNEFEN.Remote.QuickSupport.ViewModels
{
    /// <summary>The copy actions the main view's clickable fields call.</summary>
    public interface IMainViewModel
    {
        void HandleCopyQuickSupportId();

        void HandleCopyPassword();
    }
}
