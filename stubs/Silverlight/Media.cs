// Stand-in of Silverlight's System.Windows.Media (brushes, imaging, animation, visual states, PlayReady licences): plain values, no rendering.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace System.Windows.Media
{
    public enum MediaStreamType { Audio, Video, Script }
    public enum ContentKeyType { Unprotected, Aes128Bit }

    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
    }

    public static class Colors
    {
        public static Color White => Color.FromArgb(255, 255, 255, 255);
    }

    public abstract class Brush : DependencyObject
    {
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }

    public class FontFamily
    {
        public FontFamily(string familyName) { Source = familyName; }
        public string Source { get; }
    }

    public abstract class Geometry : DependencyObject { }

    public sealed class RectangleGeometry : Geometry
    {
        public Rect Rect { get; set; }
    }

    public abstract class ImageSource : DependencyObject { }

    public static class VisualTreeHelper
    {
        public static int GetChildrenCount(DependencyObject reference) => (reference as UIElement)?.TreeChildren().Count ?? 0;

        public static DependencyObject GetChild(DependencyObject reference, int childIndex) => ((UIElement)reference).TreeChildren()[childIndex];

        public static DependencyObject GetParent(DependencyObject reference) => (reference as UIElement)?.parent;

        public static IEnumerable<Popup> GetOpenPopups() => Popup.Open.ToList();
    }

    public class AcquireLicenseCompletedEventArgs : EventArgs
    {
        internal AcquireLicenseCompletedEventArgs(Exception error) { Error = error; }
        public Exception Error { get; }
    }

    // The licence server stand-in: every acquisition is refused.
    public class LicenseAcquirer
    {
        public Uri LicenseServerUri { get; set; }
        public string ChallengeCustomData { get; set; }

        public event EventHandler<AcquireLicenseCompletedEventArgs> AcquireLicenseCompleted;

        public void AcquireLicenseAsync(Guid keyId, ContentKeyType keyType, Guid serviceId)
        {
            var error = new InvalidOperationException("6001: the licence server refused the licence request.");
            Deployment.Current.Dispatcher.BeginInvoke(() => AcquireLicenseCompleted?.Invoke(this, new AcquireLicenseCompletedEventArgs(error)));
        }
    }

    public sealed class MediaLicense
    {
        public DateTimeOffset? ExpirationDate { get; internal set; }
    }

    // The PlayReady licence store: it holds no licence.
    public static class LicenseManagement
    {
        public static IEnumerable<MediaLicense> SelectLicenses(Guid keyId) => new MediaLicense[0];
    }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource
    {
        /// <summary>
        /// Reads nothing from the stream, unlike Silverlight, which decodes the image from it.
        /// </summary>
        public void SetSource(Stream streamSource) { }
    }

    public sealed class BitmapImage : BitmapSource
    {
        public BitmapImage() { }
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }
        public Uri UriSource { get; set; }
    }
}

namespace System.Windows.Media.Animation
{
    public enum EasingMode { EaseOut, EaseIn, EaseInOut }

    public interface IEasingFunction
    {
        double Ease(double normalizedTime);
    }

    public abstract class EasingFunctionBase : DependencyObject, IEasingFunction
    {
        public EasingMode EasingMode { get; set; } = EasingMode.EaseOut;
        /// <summary>
        /// Returns the time unchanged for every subclass and ignores EasingMode, unlike
        /// Silverlight, where QuinticEase and the other eases bend the curve.
        /// </summary>
        public double Ease(double normalizedTime) => normalizedTime;
    }

    public class QuinticEase : EasingFunctionBase { }

    public abstract class Timeline : DependencyObject
    {
        internal DependencyObject Target;
        internal PropertyPath TargetProperty;

        public Duration Duration { get; set; }

        public event EventHandler Completed;

        // No animation runs: the end value is applied at once.
        internal virtual void Apply() { }

        internal void RaiseCompleted() => Completed?.Invoke(this, EventArgs.Empty);
    }

    public sealed class TimelineCollection : PresentationFrameworkCollection<Timeline> { }

    public sealed class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
        public double? By { get; set; }
        public IEasingFunction EasingFunction { get; set; }

        /// <summary>
        /// Only To is used: From, By, Duration and EasingFunction are ignored, and nothing is set
        /// when To is null, whereas Silverlight animates over the Duration using From, To or By.
        /// </summary>
        internal override void Apply()
        {
            if (To != null && TargetProperty?.Path is DependencyProperty dp)
            {
                Target?.SetValue(dp, To.Value);
            }
        }
    }

    [ContentProperty("Children")]
    public sealed class Storyboard : Timeline
    {
        public TimelineCollection Children { get; } = new TimelineCollection();

        public static void SetTarget(Timeline timeline, DependencyObject value) => timeline.Target = value;
        public static void SetTargetProperty(Timeline element, PropertyPath path) => element.TargetProperty = path;

        /// <summary>
        /// Each child is applied and completed, then the storyboard itself, all before Begin
        /// returns, whereas Silverlight raises Completed later, once the duration has run.
        /// </summary>
        public void Begin()
        {
            foreach (var child in Children)
            {
                child.Apply();
                child.RaiseCompleted();
            }
            RaiseCompleted();
        }

        /// <summary>
        /// Leaves applied values in place, unlike Silverlight, where stopping a storyboard returns
        /// the animated properties to their unanimated values.
        /// </summary>
        public void Stop() { }
    }
}

namespace System.Windows
{
    public class VisualStateChangedEventArgs : EventArgs
    {
        public VisualState OldState { get; internal set; }
        public VisualState NewState { get; internal set; }
    }

    [ContentProperty("Storyboard")]
    public sealed class VisualState : DependencyObject
    {
        public string Name { get; set; }
        public Storyboard Storyboard { get; set; }
    }

    [ContentProperty("States")]
    public sealed class VisualStateGroup : DependencyObject
    {
        public string Name { get; set; }
        public IList States { get; } = new Collection<VisualState>();
        public VisualState CurrentState { get; internal set; }

        public event EventHandler<VisualStateChangedEventArgs> CurrentStateChanging;
        public event EventHandler<VisualStateChangedEventArgs> CurrentStateChanged;

        internal void GoTo(VisualState state)
        {
            var args = new VisualStateChangedEventArgs { OldState = CurrentState, NewState = state };
            CurrentStateChanging?.Invoke(this, args);
            CurrentState = state;
            state.Storyboard?.Begin();
            CurrentStateChanged?.Invoke(this, args);
        }
    }

    public class VisualStateManager : DependencyObject
    {
        public static readonly DependencyProperty VisualStateGroupsProperty = DependencyProperty.RegisterAttached("VisualStateGroups", typeof(IList), typeof(VisualStateManager), null);

        public static IList GetVisualStateGroups(FrameworkElement obj)
        {
            var groups = (IList)obj.GetValue(VisualStateGroupsProperty);
            if (groups == null)
            {
                obj.SetValue(VisualStateGroupsProperty, groups = new Collection<VisualStateGroup>());
            }
            return groups;
        }

        // Looks for the state in the groups of the control, of its template root and of its content root.
        public static bool GoToState(Control control, string stateName, bool useTransitions)
        {
            // useTransitions is ignored and no VisualTransition runs, unlike Silverlight.
            var scopes = new[] { control, control.templateRoot as FrameworkElement, (control as UserControl)?.Content as FrameworkElement };
            foreach (var scope in scopes.Where(s => s != null))
            {
                foreach (VisualStateGroup group in GetVisualStateGroups(scope))
                {
                    var state = group.States.Cast<VisualState>().FirstOrDefault(s => s.Name == stateName);
                    if (state != null)
                    {
                        group.GoTo(state);
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
