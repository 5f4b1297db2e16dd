/*
 * Shows Content in a Popup that is put into the first Panel found in the current phone page, and
 * moves it so it covers that page exactly. Setting IsOpen drives everything: the property callback
 * calls Open or Close, then raises IsOpenChanged. Open puts in the popup, hides the system tray
 * and application bar, hooks the back key and page size changes, then runs the flip-in storyboard
 * or shows the popup at once. After that, every other child of the panel is made transparent.
 * Close undoes these steps; the saved opacities come back and the popup is removed only after the
 * flip-out ends.
 */
namespace C1.Phone
{
  using System;
  using System.ComponentModel;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Controls.Primitives;
  using System.Windows.Data;
  using System.Windows.Input;
  using System.Windows.Media;
  using System.Windows.Media.Animation;
  using Microsoft.Phone.Controls;
  using Microsoft.Phone.Shell;

  /// <summary>
  /// Represents an area for displaying information, which overlaps and can float above the user 
  /// interface.
  /// </summary>
  [System.Windows.Markup.ContentProperty("Content")]
  public class C1Popup : Control
  {
    /// <summary>
    /// One Popup and one inner ContentControl are built per instance and reused for every open and
    /// close; the storyboards target them by the names set in SetCustomDefaultValues.
    /// </summary>
    private Popup _elementPopup = new Popup();
    private ContentControl _elementContent = new ContentControl();
    /// <summary>
    /// Panel the popup was added to by Open; RemovePopup and HideParentPanel work on it, and both
    /// close paths set it back to null.
    /// </summary>
    private Panel _parentPanel;
    /// <summary>
    /// Tray and application bar visibility read in Open, so that Close can put back what the page
    /// had rather than forcing them visible.
    /// </summary>
    private bool _savedSystemTrayIsVisible;
    private bool _savedApplicationBarIsVisible;
    /// <summary>
    /// Original opacity of each panel child hidden by HideParentPanel; RestoreParentPanel writes
    /// them back and empties the map, so the next open starts with no entries.
    /// </summary>
    private System.Collections.Generic.Dictionary<UIElement, double> _parentPanelOpacityMap =
      new System.Collections.Generic.Dictionary<UIElement, double>();
    private Storyboard _closeStoryboard;
    private Storyboard _openStoryboard;
    internal bool _isLoaded;
    private bool _throwIsOpenChanged = true;

    /// <summary>
    /// Initializes a new instance of a C1Popup.
    /// </summary>
    public C1Popup()
    {
      this.DefaultStyleKey = typeof(C1Popup);
      // Builds the popup, storyboards and event hooks once, so they exist before IsOpen can first
      // change.
      this.SetCustomDefaultValues();
    }

    /// <summary>
    /// Identifies the IsOpen dependency property.
    /// </summary>
    public static readonly DependencyProperty IsOpenProperty =
        DependencyProperty.Register(
            "IsOpen",
            typeof(bool),
            typeof(C1Popup),
            new PropertyMetadata(false, OnIsOpenPropertyChanged));

    private void SetCustomDefaultValues()
    {
      // Keeps the inner ContentControl following this control's Content and ContentTemplate, so
      // changing Content while open updates the popup.
      this._elementContent.SetBinding(ContentControl.ContentProperty, new Binding().From(this, x => x.Content));
      this._elementContent.SetBinding(ContentControl.ContentTemplateProperty, new Binding().From(this, x => x.ContentTemplate));
      this._elementContent.Name = "Content";

      this._elementPopup.FlowDirection = FlowDirection.LeftToRight;
      this._elementPopup.Child = this._elementContent;
      this._elementPopup.Name = "Popup";

      // Plane projection is used in Open/Close animation, but animation only changes PlaneProjection properties.
      this._elementContent.Projection = new PlaneProjection();

      this._elementContent.ManipulationStarted += (s, e) =>
      {
        // make sure the page underneath the popup isn't being scrolled
        e.Handled = true;
      };

      // If the control leaves the tree, the popup is taken out of the page panel so it does not
      // stay on screen, and the back key is left to the page shown now.
      this.Unloaded += (a, b) =>
        {
          this.RemovePopup(this._parentPanel);
          if (this.Frame != null)
            this.Frame.BackKeyPress -= this.OnBackKeyPress;
        };
      // Back on the page, a popup still open is put back and takes the back key again.
      this.Loaded += (a, b) =>
        {
          if (this.IsOpen && this._parentPanel != null && this._elementPopup.Parent == null)
          {
            this.AddPopup(this._parentPanel);
            this.Frame.BackKeyPress += this.OnBackKeyPress;
          }
        };

      _closeStoryboard = new Storyboard();
      this.InitAnimation(this._closeStoryboard, "Close");

      // Panel opacities come back and the popup is removed only when the flip-out ends, so the
      // content stays visible for the whole animation; a popup opened again meanwhile stays.
      this._closeStoryboard.Completed += (a, b) =>
        {
          this.RestoreParentPanel();
          if (this.IsOpen)
            return;
          this.RemovePopup(this._parentPanel);
          this._parentPanel = null;
        };
      _openStoryboard = new Storyboard();
      this.InitAnimation(this._openStoryboard, "Open");

      // The rest of the page is hidden only after the flip-in ends, so the page still shows behind
      // the turning content; not when the popup was closed again meanwhile.
      this._openStoryboard.Completed += (a, b) =>
        {
          if (this.IsOpen)
            this.HideParentPanel();
        };
    }

    /// <summary>
    /// Builds one of the two flip storyboards and stores it in the popup's resources under name.
    /// With "Open", Popup.IsOpen goes true at 0 s while RotationX jumps to -90 and eases out to 0
    /// by 0.3 s. With "Close", RotationX goes from 0 to 90 with ease-in over 0.3 s, and
    /// Popup.IsOpen goes false only when its own 0.3 s BeginTime is reached.
    /// </summary>
    private void InitAnimation(Storyboard board, string name)
    {
      var keyframeForPopup = new ObjectAnimationUsingKeyFrames();
      keyframeForPopup.SetValue(Storyboard.TargetNameProperty, "Popup");
      keyframeForPopup.SetValue(Storyboard.TargetPropertyProperty, new PropertyPath("Popup.IsOpen"));
      var objectAnimationUsingKeyFramesKeyFrame = new DiscreteObjectKeyFrame();
      keyframeForPopup.KeyFrames.Add(objectAnimationUsingKeyFramesKeyFrame);

      objectAnimationUsingKeyFramesKeyFrame.KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero);

      if (name == "Close")
      {
        objectAnimationUsingKeyFramesKeyFrame.Value = false;
        // Delaying the hide to 0.3 s lets the rotation reach 90 degrees, edge-on, before the popup
        // disappears.
        keyframeForPopup.BeginTime = TimeSpan.FromSeconds(0.3);
      }
      else
      {
        objectAnimationUsingKeyFramesKeyFrame.Value = true;
      }

      board.Children.Add(keyframeForPopup);

      var keyframe = new DoubleAnimationUsingKeyFrames();
      keyframe.SetValue(Storyboard.TargetNameProperty, "Content");
      keyframe.SetValue(Storyboard.TargetPropertyProperty, new PropertyPath("(UIElement.Projection).(PlaneProjection.RotationX)"));
      var doubleAnimationUsingKeyFramesKeyFrame = new DiscreteDoubleKeyFrame();
      doubleAnimationUsingKeyFramesKeyFrame.KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero);
      doubleAnimationUsingKeyFramesKeyFrame.Value = name == "Close" ? 0 : -90;
      keyframe.KeyFrames.Add(doubleAnimationUsingKeyFramesKeyFrame);

      var doubleAnimationUsingKeyFramesKeyFrame2 = new EasingDoubleKeyFrame();
      doubleAnimationUsingKeyFramesKeyFrame2.KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3));
      doubleAnimationUsingKeyFramesKeyFrame2.Value = name == "Close" ? 90 : 0;
      var easing = new PowerEase();
      easing.EasingMode = name == "Close" ? EasingMode.EaseIn : EasingMode.EaseOut;
      doubleAnimationUsingKeyFramesKeyFrame2.EasingFunction = easing;
      keyframe.KeyFrames.Add(doubleAnimationUsingKeyFramesKeyFrame2);

      board.Children.Add(keyframe);

      // Resources is keyed by name, so each name can be added only once per popup; this is called
      // once per storyboard from SetCustomDefaultValues.
      this._elementPopup.Resources.Add(name, board);
    }

    private void OnIsOpenChanged(bool oldValue)
    {
      // With no phone frame as root visual nothing opens or closes, but the callback still raises
      // IsOpenChanged.
      if (this.Frame == null)
        return;
      if (this.IsOpen)
      {
        this.Open();
      }
      else
      {
        this.Close();
      }
    }

    private void OnIsAnimationEnabledChanged(bool oldValue)
    {
      this._elementContent.Projection = this.IsAnimationEnabled ? new PlaneProjection() : null;
    }

    private void Open()
    {
      // Any page-level work needs a page; if the frame has no page yet, the request is dropped.
      if (this.Page == null)
        return;

      // The popup is only added to a panel when it has no parent, so calling Open again while it
      // sits in a panel does not add it twice.
      if (this._elementPopup.Parent == null)
      {
        var panel = VTreeHelper.GetChildOfType(this.Page, typeof(Panel)) as Panel;
        if (panel == null)
        {
          // can not find panel yet, try again later
          this.Dispatcher.BeginInvoke(() => { this.Open(); });
          return;
        }
        else
        {
          this._parentPanel = panel;
          this.AddPopup(panel);
        }
      }
      
      if (this.HideTrayBarWhenOpen)
      {
        // The read and the hide are wrapped in one delegate so that the same work can also be
        // queued on the dispatcher.
        Action act = () =>
          {
            try
            {
              // MS document didn't say any exceptions will be thrown by get/set IsVisible
              // but in March Update, there is a bug(?), sometimes IsVisible will throw InvalidOperationException
              // if modify IsVisible directly in Loaded event handler.
              this._savedSystemTrayIsVisible = SystemTray.IsVisible;

              SystemTray.IsVisible = false;
            }
            catch (System.InvalidOperationException)
            { }
          };
        try
        {
          act.Invoke();
        }
        catch (System.InvalidOperationException)
        {
          // workaround to bypass InvalidOperationException.
          this.Dispatcher.BeginInvoke(act);
        }
      }
      // The back key handler lives only between Open and Close, so the back key closes the popup
      // instead of leaving the page.
      this.Frame.BackKeyPress += this.OnBackKeyPress;
      if (this.Page.ApplicationBar != null && this.HideApplicationBarWhenOpen)
      {
        this._savedApplicationBarIsVisible = this.Page.ApplicationBar.IsVisible;
        this.Page.ApplicationBar.IsVisible = false;
      }

      // Sizing runs before the popup is shown, and again on every page size change, for example on
      // rotation.
      this.AdjustPopupPosition();
      this.Page.SizeChanged += this.OnPageSizeChanged;

      if (this.IsAnimationEnabled)
      {
        this._openStoryboard.Begin();
      }
      else
      {
        this._elementPopup.IsOpen = true;
        // Without animation the rest of the page is hidden at once, as the open storyboard's
        // Completed handler would do.
        this.HideParentPanel();
      }
    }

    private void Close()
    {
      if (this.Page != null)
      {
        this.Page.SizeChanged -= this.OnPageSizeChanged;
      }
      if (this.HideTrayBarWhenOpen)
      {
        Action act = () =>
          {
            try
            {
              SystemTray.IsVisible = this._savedSystemTrayIsVisible;
            }
            catch (System.InvalidOperationException)
            { }
          };

        try
        {
          act.Invoke();
        }
        catch (System.InvalidOperationException)
        {
          this.Dispatcher.BeginInvoke(act);
        }
      }
      // Only put back when the same condition that hid the bar in Open holds here too.
      if (this.Page != null && this.Page.ApplicationBar != null && this.HideApplicationBarWhenOpen)
      {
        this.Page.ApplicationBar.IsVisible = this._savedApplicationBarIsVisible;
      }
      this.Frame.BackKeyPress -= this.OnBackKeyPress;

      // With animation, removal and opacity restore are left to the close storyboard's Completed
      // handler.
      if (this.IsAnimationEnabled)
      {
        this._closeStoryboard.Begin();
      }
      else
      {
        this._elementPopup.IsOpen = false;
        this.RemovePopup(this._parentPanel);
        this.RestoreParentPanel();
        this._parentPanel = null;
      }
    }

    /// <summary>
    /// The frame is taken from the application's root visual, not from this control's own position
    /// in the tree.
    /// </summary>
    PhoneApplicationFrame Frame
    {
      get
      {
        return Application.Current.RootVisual as PhoneApplicationFrame;
      }
    }

    PhoneApplicationPage Page
    {
      get
      {
        var frame = this.Frame;
        return frame == null ? null : frame.Content as PhoneApplicationPage;
      }
    }

    private void OnPageSizeChanged(object sender, SizeChangedEventArgs e)
    {
      this.AdjustPopupPosition();
    }

    private void OnBackKeyPress(object sender, CancelEventArgs e)
    {
      // Navigation is cancelled only when the popup was open; otherwise the back key works as
      // usual.
      if (this.IsOpen)
      {
        this.IsOpen = false;
        e.Cancel = true;
      }
    }

    private void AdjustPopupPosition()
    {
      if (this.Page == null)
        return;

      // Only content that is a FrameworkElement is sized and placed; other content is shown
      // without adjustment.
      var element = this.Content as FrameworkElement;
      if (element != null)
      {
        element.FlowDirection = this.FlowDirection;

        // make sure the size of content exactly match that of the page underneath
        element.Width = this.Page.ActualWidth;
        element.Height = this.Page.ActualHeight;

        // The old translation is cleared first so the measured offset is the popup's plain
        // position; otherwise the previous shift would be counted again.
        this._elementPopup.RenderTransform = null;
        var p = this._elementPopup.C1TransformToVisual(this.Page).Transform(new Point());
        var transform = new TranslateTransform();
        // Moves the popup's origin onto the page's corner. For example, if the popup sits at (0,
        // 72) in page coordinates, left-to-right gives X = 0 and Y = -72. On a right-to-left page
        // 480 wide with p.X = 480, X = 480 - 480 = 0.
        transform.X = this.Page.FlowDirection == FlowDirection.LeftToRight ? -p.X : p.X - this.Page.ActualWidth;
        transform.Y = -p.Y;
        this._elementPopup.RenderTransform = transform;
      }
    }

    private void RemovePopup(Panel parent)
    {
      if (parent == null)
        return;
      var collection = parent.Children;
      collection.Remove(this._elementPopup);
    }

    private void AddPopup(Panel parent)
    {
      var collection = parent.Children;
      // The Contains check keeps the popup from being added twice to the same panel.
      if (!collection.Contains(this._elementPopup))
      {
        collection.Add(this._elementPopup);
      }
    }

    private void RestoreParentPanel()
    {
      foreach (var pair in this._parentPanelOpacityMap)
      {
        pair.Key.Opacity = pair.Value;
      }
      this._parentPanelOpacityMap.Clear();
    }

    private void HideParentPanel()
    {
      // Every child except the popup and this control becomes transparent, and its old opacity is
      // recorded first.
      foreach (UIElement element in this._parentPanel.Children)
      {
        if (element != this._elementPopup && element != this)
        {
          this._parentPanelOpacityMap.Add(element, element.Opacity);
          element.Opacity = 0;
        }
      }
    }

    /// <summary>
    /// IsOpen DependencyProperty
    /// </summary>
    public bool IsOpen
    {
      get
      {
        return (bool)GetValue(IsOpenProperty);
      }
      set
      {
        SetValue(IsOpenProperty, value);
      }
    }

    /// <summary>
    /// Occurs when the IsOpen property value changes.
    /// </summary>
    public event EventHandler<PropertyChangedEventArgs<bool>> IsOpenChanged;

    /// <summary>
    /// Silverlight calls this only when IsOpen really changes, so setting the same value twice does
    /// not open or close again.
    /// </summary>
    private static void OnIsOpenPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var obj = (C1Popup)d;

      var oldValue = (bool)e.OldValue;
            
      obj.OnIsOpenChanged(oldValue);

      // The event is raised after Open or Close has started, so an animation may still be running
      // when handlers run.
      if (obj.IsOpenChanged != null && obj._throwIsOpenChanged)
      {
        obj.IsOpenChanged(obj, new PropertyChangedEventArgs<bool>()
        {
          OldValue = (bool)e.OldValue,
          NewValue = (bool)e.NewValue
        });
      }

    }
    /// <summary>
    /// HideTrayBarWhenOpen DependencyProperty
    /// </summary>
    public bool HideTrayBarWhenOpen
    {
      // Read when the popup opens and again when it closes; the default is true.
      get
      {
        return (bool)GetValue(HideTrayBarWhenOpenProperty);
      }
      set
      {
        SetValue(HideTrayBarWhenOpenProperty, value);
      }
    }

    /// <summary>
    /// Identifies the HideTrayBarWhenOpen dependency property.
    /// </summary>
    public static readonly DependencyProperty HideTrayBarWhenOpenProperty =
        DependencyProperty.Register(
            "HideTrayBarWhenOpen",
            typeof(bool),
            typeof(C1Popup),
            new PropertyMetadata(true));

    /// <summary>
    /// HideApplicationBarWhenOpen DependencyProperty
    /// </summary>
    public bool HideApplicationBarWhenOpen
    {
      // Like HideTrayBarWhenOpen, read in both Open and Close; it has effect only when the page
      // has an ApplicationBar.
      get
      {
        return (bool)GetValue(HideApplicationBarWhenOpenProperty);
      }
      set
      {
        SetValue(HideApplicationBarWhenOpenProperty, value);
      }
    }

    /// <summary>
    /// Identifies the HideApplicationBarWhenOpen dependency property.
    /// </summary>
    public static readonly DependencyProperty HideApplicationBarWhenOpenProperty =
        DependencyProperty.Register(
            "HideApplicationBarWhenOpen",
            typeof(bool),
            typeof(C1Popup),
            new PropertyMetadata(true));
    /// <summary>
    /// Gets or sets the Content of the C1Popup control.
    /// </summary>
    public object Content
    {
      // Content is shown through the inner ContentControl binding, and it is sized to the page
      // only if it is a FrameworkElement.
      get
      {
        return GetValue(ContentProperty);
      }
      set
      {
        SetValue(ContentProperty, value);
      }
    }

    /// <summary>
    /// Identifies the Content dependency property.
    /// </summary>
    public static readonly DependencyProperty ContentProperty =
        DependencyProperty.Register(
            "Content",
            typeof(object),
            typeof(C1Popup),
            null);

    /// <summary>
    /// Gets or sets the ContentTemplate of the C1Popup control.
    /// </summary>
    public DataTemplate ContentTemplate
    {
      get
      {
        return (DataTemplate)GetValue(ContentTemplateProperty);
      }
      set
      {
        SetValue(ContentTemplateProperty, value);
      }
    }

    /// <summary>
    /// Identifies the ContentTemplate dependency property.
    /// </summary>
    public static readonly DependencyProperty ContentTemplateProperty =
        DependencyProperty.Register(
            "ContentTemplate",
            typeof(DataTemplate),
            typeof(C1Popup),
            null);

    /// <summary>
    /// Gets or sets whether animation is enabled for the C1Popup control.
    /// </summary>
    public bool IsAnimationEnabled
    {
      // Read when opening or closing, so it chooses between the storyboards and showing or hiding
      // the popup at once.
      get
      {
        return (bool)GetValue(IsAnimationEnabledProperty);
      }
      set
      {
        SetValue(IsAnimationEnabledProperty, value);
      }
    }

    /// <summary>
    /// Identifies the IsAnimationEnabled dependency property.
    /// </summary>
    public static readonly DependencyProperty IsAnimationEnabledProperty =
        DependencyProperty.Register(
            "IsAnimationEnabled",
            typeof(bool),
            typeof(C1Popup),
            new PropertyMetadata(true, OnIsAnimationEnabledPropertyChanged));

    /// <summary>
    /// Change callback for IsAnimationEnabled; it passes the old value to the instance handler,
    /// which gives the content a fresh Projection when enabled and clears it when disabled.
    /// </summary>
    private static void OnIsAnimationEnabledPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var obj = (C1Popup)d;

      var oldValue = (bool)e.OldValue;
            
      obj.OnIsAnimationEnabledChanged(oldValue);
    }

  }
}
