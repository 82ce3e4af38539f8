using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Styling;

namespace SYNEFEN.Remote.QuickSupport.Services
{
    /// <summary>The short flash that tells a click copied the text.</summary>
    public class AnimationService
    {
        /// <summary>
        /// One animation shared by every border: 300 ms long, opacity 1.0 down to 0.4 at 150 ms and
        /// back, so the border always ends fully opaque.
        /// </summary>
        private static readonly Animation CopyFlash = new Animation
        {
            Duration = TimeSpan.FromMilliseconds(300),
            Children =
            {
                new KeyFrame { Cue = new Cue(0.0), Setters = { new Setter(Visual.OpacityProperty, 1.0) } },
                new KeyFrame { Cue = new Cue(0.5), Setters = { new Setter(Visual.OpacityProperty, 0.4) } },
                new KeyFrame { Cue = new Cue(1.0), Setters = { new Setter(Visual.OpacityProperty, 1.0) } },
            },
        };

        /// <summary>
        /// The task completes when the flash ends, so callers may discard it.
        /// </summary>
        public Task AnimateCopyFeedbackAsync(Border border) => CopyFlash.RunAsync(border);
    }
}
