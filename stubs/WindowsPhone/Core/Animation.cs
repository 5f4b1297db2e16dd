// Stand-in for Silverlight's animation and visual states (System.Windows.Media.Animation,
// VisualStateManager): no clock; Begin sets each animation's final value on its target, then
// raises Completed through the dispatcher.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace System.Windows.Media.Animation
{
    public enum EasingMode { EaseOut, EaseIn, EaseInOut }
    public enum FillBehavior { HoldEnd, Stop }
    public enum ClockState { Active, Filling, Stopped }

    public abstract class EasingFunctionBase : DependencyObject, IEasingFunction
    {
        public EasingMode EasingMode { get; set; }
        /// <summary>
        /// Returns the time unchanged for every subclass and EasingMode, so all easings here are
        /// linear; in Silverlight, CubicEase, BackEase and the others each apply their own curve.
        /// </summary>
        public double Ease(double normalizedTime) { return normalizedTime; }
    }

    public interface IEasingFunction { double Ease(double normalizedTime); }
    public class ExponentialEase : EasingFunctionBase { public double Exponent { get; set; } }
    public class CubicEase : EasingFunctionBase { }
    public class QuadraticEase : EasingFunctionBase { }
    public class SineEase : EasingFunctionBase { }
    public class BackEase : EasingFunctionBase { public double Amplitude { get; set; } }

    public struct KeyTime
    {
        public TimeSpan TimeSpan { get; set; }
        public static KeyTime FromTimeSpan(TimeSpan timeSpan) { return new KeyTime { TimeSpan = timeSpan }; }
        public static implicit operator KeyTime(TimeSpan timeSpan) { return FromTimeSpan(timeSpan); }
    }

    public abstract class Timeline : DependencyObject
    {
        /// <summary>
        /// Begin never reads Duration, BeginTime, AutoReverse, FillBehavior or SpeedRatio. With
        /// FillBehavior Stop the end value stays until Stop, whereas Silverlight drops it once the
        /// animation ends. SpeedRatio starts at 0 here rather than Silverlight's 1.
        /// </summary>
        public Duration Duration { get; set; }
        public TimeSpan? BeginTime { get; set; }
        public bool AutoReverse { get; set; }
        public FillBehavior FillBehavior { get; set; }
        public double SpeedRatio { get; set; }
        public event EventHandler Completed;
        internal void RaiseCompleted() { if (Completed != null) Completed(this, EventArgs.Empty); }
        /// <summary>The value the animation ends on, or UnsetValue when it has none.</summary>
        internal virtual object FinalValue { get { return DependencyProperty.UnsetValue; } }
    }

    public class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
        public double? By { get; set; }
        public IEasingFunction EasingFunction { get; set; }
        /// <summary>
        /// With only From, or only By, there is no final value and Begin skips the animation.
        /// Silverlight instead animates from From to the base value, or from the base value to the
        /// base plus By.
        /// </summary>
        internal override object FinalValue { get { return To.HasValue ? (object)To.Value : From.HasValue && By.HasValue ? (object)(From.Value + By.Value) : DependencyProperty.UnsetValue; } }
    }

    public class ColorAnimation : Timeline
    {
        public Color? From { get; set; }
        public Color? To { get; set; }
        internal override object FinalValue { get { return To.HasValue ? (object)To.Value : DependencyProperty.UnsetValue; } }
    }

    public class PointAnimation : Timeline
    {
        public Point? To { get; set; }
        internal override object FinalValue { get { return To.HasValue ? (object)To.Value : DependencyProperty.UnsetValue; } }
    }

    public abstract class DoubleKeyFrame : DependencyObject
    {
        public double Value { get; set; }
        public KeyTime KeyTime { get; set; }
    }
    public class EasingDoubleKeyFrame : DoubleKeyFrame { public IEasingFunction EasingFunction { get; set; } }
    public class LinearDoubleKeyFrame : DoubleKeyFrame { }
    public class DiscreteDoubleKeyFrame : DoubleKeyFrame { }
    public class SplineDoubleKeyFrame : DoubleKeyFrame { }

    public abstract class ObjectKeyFrame : DependencyObject
    {
        public object Value { get; set; }
        public KeyTime KeyTime { get; set; }
    }
    public class DiscreteObjectKeyFrame : ObjectKeyFrame { }

    public abstract class ColorKeyFrame : DependencyObject
    {
        public Color Value { get; set; }
        public KeyTime KeyTime { get; set; }
    }
    public class EasingColorKeyFrame : ColorKeyFrame { }
    public class DiscreteColorKeyFrame : ColorKeyFrame { }
    public class LinearColorKeyFrame : ColorKeyFrame { }

    [ContentProperty("KeyFrames")]
    public class DoubleAnimationUsingKeyFrames : Timeline
    {
        readonly List<DoubleKeyFrame> _frames = new List<DoubleKeyFrame>();
        public IList<DoubleKeyFrame> KeyFrames { get { return _frames; } }
        internal override object FinalValue { get { var f = _frames.OrderBy(k => k.KeyTime.TimeSpan).LastOrDefault(); return f == null ? DependencyProperty.UnsetValue : (object)f.Value; } }
    }

    [ContentProperty("KeyFrames")]
    public class ObjectAnimationUsingKeyFrames : Timeline
    {
        readonly List<ObjectKeyFrame> _frames = new List<ObjectKeyFrame>();
        public IList<ObjectKeyFrame> KeyFrames { get { return _frames; } }
        internal override object FinalValue { get { var f = _frames.OrderBy(k => k.KeyTime.TimeSpan).LastOrDefault(); return f == null ? DependencyProperty.UnsetValue : f.Value; } }
    }

    [ContentProperty("KeyFrames")]
    public class ColorAnimationUsingKeyFrames : Timeline
    {
        readonly List<ColorKeyFrame> _frames = new List<ColorKeyFrame>();
        public IList<ColorKeyFrame> KeyFrames { get { return _frames; } }
        internal override object FinalValue { get { var f = _frames.OrderBy(k => k.KeyTime.TimeSpan).LastOrDefault(); return f == null ? DependencyProperty.UnsetValue : (object)f.Value; } }
    }

    public class TimelineCollection : Collection<Timeline> { }

    [ContentProperty("Children")]
    public class Storyboard : Timeline
    {
        public static readonly DependencyProperty TargetNameProperty = DependencyProperty.RegisterAttached("TargetName", typeof(string), typeof(Storyboard), null);
        public static readonly DependencyProperty TargetPropertyProperty = DependencyProperty.RegisterAttached("TargetProperty", typeof(PropertyPath), typeof(Storyboard), null);
        static readonly DependencyProperty TargetProperty = DependencyProperty.RegisterAttached("Target", typeof(DependencyObject), typeof(Storyboard), null);

        readonly TimelineCollection _children = new TimelineCollection();
        readonly List<KeyValuePair<DependencyObject, DependencyProperty>> _applied = new List<KeyValuePair<DependencyObject, DependencyProperty>>();
        ClockState _state = ClockState.Stopped;

        /// <summary>The element whose name scope TargetName is looked up in.</summary>
        internal FrameworkElement Scope;

        public TimelineCollection Children { get { return _children; } }

        public static void SetTarget(Timeline timeline, DependencyObject target) { timeline.SetValue(TargetProperty, target); }
        public static void SetTargetName(Timeline element, string name) { element.SetValue(TargetNameProperty, name); }
        public static string GetTargetName(Timeline element) { return (string)element.GetValue(TargetNameProperty); }
        public static void SetTargetProperty(Timeline element, PropertyPath path) { element.SetValue(TargetPropertyProperty, path); }
        public static PropertyPath GetTargetProperty(Timeline element) { return (PropertyPath)element.GetValue(TargetPropertyProperty); }

        /// <summary>
        /// This gives Filling right after Begin and never Active, whereas Silverlight reports
        /// Active while the duration runs.
        /// </summary>
        public ClockState GetCurrentState() { return _state; }

        public void Begin()
        {
            Stop();
            _state = ClockState.Filling;
            foreach (var t in _children)
            {
                var value = t.FinalValue;
                if (value == DependencyProperty.UnsetValue) continue;
                var target = (DependencyObject)(t.GetValue(TargetProperty) ?? GetValue(TargetProperty));
                var name = GetTargetName(t) ?? GetTargetName(this);
                // A TargetName is looked up only when Scope is set, as GoToState does; Silverlight
                // resolves it in the name scope where the storyboard was declared.
                if (target == null && name != null && Scope != null) target = FindTarget(Scope, name);
                var path = GetTargetProperty(t) ?? GetTargetProperty(this);
                // Targets or properties that cannot be found are skipped silently, whereas
                // Silverlight's Begin throws when it cannot resolve a TargetName or
                // TargetProperty.
                if (target == null || path == null) continue;
                DependencyProperty dp;
                var owner = Resolve(target, path, out dp);
                if (owner == null || dp == null) continue;
                owner.SetAnimatedValue(dp, value);
                _applied.Add(new KeyValuePair<DependencyObject, DependencyProperty>(owner, dp));
            }
            // Completed is queued for each child and for the storyboard at once, even when nothing
            // was applied, instead of firing after Duration as in Silverlight.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                foreach (var t in _children) t.RaiseCompleted();
                RaiseCompleted();
            });
        }

        public void Stop()
        {
            foreach (var a in _applied) a.Key.ClearAnimatedValue(a.Value);
            _applied.Clear();
            _state = ClockState.Stopped;
        }

        /// <summary>
        /// These are empty: there is no clock to pause or resume, and Begin has already set the end
        /// values that SkipToFill would jump to in Silverlight.
        /// </summary>
        public void Pause() { }
        public void Resume() { }
        public void SkipToFill() { }

        /// <summary>The element of that name in the scope's name scope; elements named in code belong to
        /// none, so a scope without one is searched below itself first.</summary>
        static DependencyObject FindTarget(FrameworkElement scope, string name)
        {
            if (scope.NameScope == null)
            {
                var queue = new Queue<UIElement>();
                queue.Enqueue(scope);
                while (queue.Count > 0)
                {
                    var e = queue.Dequeue();
                    if (e is FrameworkElement && ((FrameworkElement)e).Name == name) return e;
                    foreach (var c in e.VisualChildren) queue.Enqueue(c);
                }
            }
            return scope.FindName(name) as DependencyObject;
        }

        /// <summary>Follows a path such as (UIElement.RenderTransform).(TranslateTransform.X) to its last object.</summary>
        internal static DependencyObject Resolve(DependencyObject target, PropertyPath path, out DependencyProperty dp)
        {
            dp = path.Property;
            if (dp != null) return target;
            var segments = new List<string>();
            int depth = 0, start = 0;
            var p = path.Path;
            for (int i = 0; i <= p.Length; i++)
            {
                if (i == p.Length || (p[i] == '.' && depth == 0)) { segments.Add(p.Substring(start, i - start)); start = i + 1; }
                else if (p[i] == '(') depth++;
                else if (p[i] == ')') depth--;
            }
            DependencyObject obj = target;
            for (int i = 0; i < segments.Count; i++)
            {
                var s = segments[i].Trim('(', ')');
                // Popup.IsOpen: an owner type and its property, written without parentheses.
                if (i + 1 < segments.Count && !segments[i].StartsWith("(") && DependencyProperty.Find(obj.GetType(), s) == null) s += "." + segments[++i];
                int dot = s.LastIndexOf('.');
                string prop = dot < 0 ? s : s.Substring(dot + 1);
                dp = DependencyProperty.Find(obj.GetType(), prop) ?? (dot < 0 ? null : XamlLoader.FindAttached(s.Substring(0, dot), prop));
                if (dp == null) return null;
                if (i == segments.Count - 1) return obj;
                obj = obj.GetValue(dp) as DependencyObject;
                if (obj == null) return null;
            }
            return null;
        }
    }
}

namespace System.Windows
{
    [ContentProperty("Storyboard")]
    public class VisualState : DependencyObject
    {
        public string Name { get; set; }
        public Storyboard Storyboard { get; set; }
    }

    public class VisualTransition : DependencyObject
    {
        public string From { get; set; }
        public string To { get; set; }
        public Duration GeneratedDuration { get; set; }
        public Storyboard Storyboard { get; set; }
    }

    public class VisualStateChangedEventArgs : EventArgs
    {
        public VisualState OldState { get; internal set; }
        public VisualState NewState { get; internal set; }
        public Control Control { get; internal set; }
    }

    [ContentProperty("States")]
    public class VisualStateGroup : DependencyObject
    {
        readonly List<VisualState> _states = new List<VisualState>();
        readonly List<VisualTransition> _transitions = new List<VisualTransition>();
        public string Name { get; set; }
        public Collections.IList States { get { return _states; } }
        public Collections.IList Transitions { get { return _transitions; } }
        public VisualState CurrentState { get; internal set; }
        public event EventHandler<VisualStateChangedEventArgs> CurrentStateChanging;
        public event EventHandler<VisualStateChangedEventArgs> CurrentStateChanged;
        internal IEnumerable<VisualState> StateList { get { return _states; } }
        internal void Raise(bool changed, VisualStateChangedEventArgs e)
        {
            var h = changed ? CurrentStateChanged : CurrentStateChanging;
            if (h != null) h(this, e);
        }
    }

    public class VisualStateManager : DependencyObject
    {
        public static readonly DependencyProperty VisualStateGroupsProperty = DependencyProperty.RegisterAttached("VisualStateGroups", typeof(Collections.IList), typeof(VisualStateManager), null);

        public static Collections.IList GetVisualStateGroups(FrameworkElement obj)
        {
            var list = (Collections.IList)obj.GetValue(VisualStateGroupsProperty);
            if (list == null) obj.SetValue(VisualStateGroupsProperty, list = new List<VisualStateGroup>());
            return list;
        }

        /// <summary>
        /// useTransitions and the group's VisualTransitions, with their storyboards and
        /// GeneratedDuration, are ignored, whereas Silverlight plays a matching transition before
        /// the new state.
        /// </summary>
        public static bool GoToState(Control control, string stateName, bool useTransitions)
        {
            var root = control.TemplateRoot ?? (control is UserControl ? ((UserControl)control).Content as FrameworkElement : null);
            if (root == null) return false;
            foreach (VisualStateGroup group in GetVisualStateGroups(root))
            {
                var state = group.StateList.FirstOrDefault(s => s.Name == stateName);
                if (state == null) continue;
                if (group.CurrentState == state) return true;
                var e = new VisualStateChangedEventArgs { OldState = group.CurrentState, NewState = state, Control = control };
                group.Raise(false, e);
                if (group.CurrentState != null && group.CurrentState.Storyboard != null) group.CurrentState.Storyboard.Stop();
                group.CurrentState = state;
                if (state.Storyboard != null)
                {
                    state.Storyboard.Scope = root;
                    state.Storyboard.Begin();
                }
                group.Raise(true, e);
                return true;
            }
            return false;
        }
    }
}
