using System;
using System.Threading.Tasks;

namespace SYNEFEN.Remote.Lib.Ui
{
    /// <summary>
    /// Lets shared code run work on the UI thread without knowing the UI framework. Until a host
    /// installs its dispatcher, work runs at once on the calling thread.
    /// </summary>
    public static class UiThread
    {
        private static Action<Action> post = action => action();
        private static Func<Action, Task> invokeAsync = action => { action(); return Task.CompletedTask; };

        public static void Install(Action<Action> post, Func<Action, Task> invokeAsync)
        {
            UiThread.post = post ?? throw new ArgumentNullException(nameof(post));
            UiThread.invokeAsync = invokeAsync ?? throw new ArgumentNullException(nameof(invokeAsync));
        }

        public static void Post(Action action) => post(action);

        public static Task InvokeAsync(Action action) => invokeAsync(action);
    }
}
