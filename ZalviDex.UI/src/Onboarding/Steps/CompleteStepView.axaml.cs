/*
 * Fades in a success indicator once the view is loaded: a circle brightens from partial to full
 * opacity and a check mark fades in from hidden. Both animations are started without being
 * awaited, so they overlap, with the circle starting at 200 ms and the check mark at 300 ms after
 * a short layout wait. If building or starting them throws, both elements are made fully opaque.
 */
#pragma warning disable AVLN3001
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Styling;

namespace ZalviDex.UI.Onboarding.Steps;

public partial class CompleteStepView : UserControl
{
    public CompleteStepView()
    {
        InitializeComponent();
        // The animation plays on each Loaded event, not only once.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        PlaySuccessAnimation();
    }

    /// <summary>
    /// The catch below only sees exceptions thrown while building or starting the animations,
    /// because the RunAsync tasks are discarded.
    /// </summary>
    private async void PlaySuccessAnimation()
    {
        // Let layout complete
        await Task.Delay(50);

        // Bails out if either named element is missing, so the later null checks never see null
        // here.
        if (CheckMark is null || SuccessCircle is null)
            return;

        try
        {
            // Animate the success circle pulse
            var circle = SuccessCircle;
            if (circle is not null)
            {
                // The easing curve rises quickly and slows near the end. FillMode.Forward keeps
                // the last key frame's value after the animation finishes.
                var circleAnimation = new Animation
                {
                    Duration = TimeSpan.FromMilliseconds(400),
                    Delay = TimeSpan.FromMilliseconds(200),
                    FillMode = FillMode.Forward,
                    Easing = new SplineEasing(0.0, 0.0, 0.25, 1.0),
                    Children =
                    {
                        new KeyFrame
                        {
                            // Starting at 0.6 rather than 0 makes the circle brighten instead of
                            // appearing from nothing.
                            Cue = new Cue(0d),
                            Setters = { new Setter(OpacityProperty, 0.6) }
                        },
                        new KeyFrame
                        {
                            Cue = new Cue(1d),
                            Setters = { new Setter(OpacityProperty, 1.0) }
                        }
                    }
                };

                // Not awaited, so the check-mark animation starts right away alongside this one.
                _ = circleAnimation.RunAsync(circle);
            }

            // Animate the checkmark appearing
            var check = CheckMark;
            if (check is not null)
            {
                // Hides the check mark during the 300 ms delay, before its first key frame takes
                // effect.
                check.Opacity = 0;
                var checkAnimation = new Animation
                {
                    Duration = TimeSpan.FromMilliseconds(600),
                    Delay = TimeSpan.FromMilliseconds(300),
                    FillMode = FillMode.Forward,
                    Easing = new SplineEasing(0.0, 0.0, 0.25, 1.0),
                    Children =
                    {
                        new KeyFrame
                        {
                            Cue = new Cue(0d),
                            Setters = { new Setter(OpacityProperty, 0.0) }
                        },
                        new KeyFrame
                        {
                            Cue = new Cue(1d),
                            Setters = { new Setter(OpacityProperty, 1.0) }
                        }
                    }
                };

                _ = checkAnimation.RunAsync(check);
            }
        }
        catch
        {
            // Fallback: just show elements if animation fails
            if (SuccessCircle is not null)
                SuccessCircle.Opacity = 1;
            // This also undoes the zero opacity set above on the check mark.
            if (CheckMark is not null)
                CheckMark.Opacity = 1;
        }
    }
}
#pragma warning restore AVLN3001
