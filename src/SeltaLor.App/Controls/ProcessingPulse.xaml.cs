/*
 * Shows a busy indicator that runs two endless animations while IsActive is true: a spin of the
 * ArcRotate transform and an opacity pulse on Core. Changing IsActive starts or stops them through
 * the property callback, and the Loaded and Unloaded handlers do the same as the control enters
 * and leaves the visual tree. The storyboards are held in _spin and _pulse while motion runs;
 * StopMotion clears both so the next start builds fresh ones.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SeltaLor.App.Controls
{
    public partial class ProcessingPulse
    {
        /// <summary>
        /// Defaults to false, so a new control stays still until IsActive is set; the callback runs
        /// on each change of value.
        /// </summary>
        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.Register("IsActive", typeof(bool), typeof(ProcessingPulse),
                new PropertyMetadata(false, OnIsActiveChanged));

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        private System.Windows.Media.Animation.Storyboard _spin;
        private System.Windows.Media.Animation.Storyboard _pulse;

        public ProcessingPulse()
        {
            InitializeComponent();
            // Set explicitly so the control doesn't follow a right-to-left flow inherited from its
            // parent.
            FlowDirection = System.Windows.FlowDirection.LeftToRight;
            // Unloading stops the animations, so a control that is removed while still active
            // doesn't keep them running; loading again restarts them while it is still active.
            Unloaded += (s, e) => { StopMotion(); };
            Loaded += (s, e) => { if (IsActive) StartMotion(); };
        }

        private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var self = (ProcessingPulse)d;
            if ((bool)e.NewValue) self.StartMotion(); else self.StopMotion();
        }

        private void StartMotion()
        {
            // Guards against a second start: if IsActive is set true before the control loads, the
            // callback starts motion and the Loaded handler then calls this again, which returns
            // here.
            if (_spin != null) return;
            var spinAnim = new DoubleAnimation
            {
                From = 0, To = 360,
                Duration = new Duration(System.TimeSpan.FromSeconds(1.4)),
                RepeatBehavior = RepeatBehavior.Forever
            };
            _spin = new System.Windows.Media.Animation.Storyboard();
            _spin.Children.Add(spinAnim);
            System.Windows.Media.Animation.Storyboard.SetTarget(spinAnim, ArcRotate);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(spinAnim, new PropertyPath(RotateTransform.AngleProperty));
            _spin.Begin();

            // Fades Core from 0.6 to 1.0 over 1.8 s and back, so one full pulse takes 3.6 s, while
            // the spin above turns once every 1.4 s.
            var pulseAnim = new DoubleAnimation
            {
                From = 0.6, To = 1.0,
                Duration = new Duration(System.TimeSpan.FromSeconds(1.8)),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            _pulse = new System.Windows.Media.Animation.Storyboard();
            _pulse.Children.Add(pulseAnim);
            System.Windows.Media.Animation.Storyboard.SetTarget(pulseAnim, Core);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(pulseAnim, new PropertyPath(OpacityProperty));
            _pulse.Begin();
        }

        private void StopMotion()
        {
            try { _spin?.Stop(); } catch { }
            try { _pulse?.Stop(); } catch { }
            _spin = null;
            _pulse = null;
        }
    }
}
