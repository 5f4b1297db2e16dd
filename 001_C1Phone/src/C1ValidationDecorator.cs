/*
 * Shows whether an associated value is valid by moving the control's template between three visual
 * states that mirror the ValidationState property. A change to ValidationState switches state with
 * transitions. The Loaded handler and OnApplyTemplate apply the current state without transitions,
 * so the template starts in the right state instead of animating into it. Target and CornerRadius
 * are plain dependency properties with no logic in this class.
 */
namespace C1.Phone
{
	using System;
	using System.Windows;
	using System.Windows.Controls;
    using System.ComponentModel;
    using System.Globalization;

  /// <summary>   
	/// Represents a control that shows if an associate value is valid.
	/// </summary>
	[TemplateVisualState(Name = "InvalidFocused", GroupName = "ValidationStatesStates" )]
	[TemplateVisualState(Name = "InvalidUnfocused", GroupName = "ValidationStatesStates" )]
	[TemplateVisualState(Name = "Valid", GroupName = "ValidationStatesStates" )]
	public class C1ValidationDecorator : Control
	{
		/// <summary>
		/// Set to true each time a template is applied.
		/// </summary>
		internal bool _isLoaded;

    /// <summary>   
    /// Identifies the ValidationState dependency property.
    /// </summary>
    public static readonly DependencyProperty ValidationStateProperty = DependencyProperty.Register(
        "ValidationState",
        typeof(ValidationState), typeof(C1ValidationDecorator),
        new PropertyMetadata(OnValidationStatePropertyChanged));

    /// <summary>
    /// Identifies the Target dependency property.
    /// </summary>
    public static readonly DependencyProperty TargetProperty = DependencyProperty.Register(
        "Target",
        typeof(FrameworkElement), typeof(C1ValidationDecorator),
        null);

    /// <summary>
    /// Identifies the CornerRadius dependency property.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
        "CornerRadius",
        typeof(CornerRadius), typeof(C1ValidationDecorator),
        null);

    /// <summary>
    /// Maps the current ValidationState onto the visual state of the same name, so the strings must
    /// match the TemplateVisualState attributes on the class. At most one branch matches, and a
    /// value outside the three listed leaves the visual state as it was.
    /// </summary>
    protected void ChangeVisualStateValidationStates(bool useTransitions)
    {
      if (ValidationState == ValidationState.InvalidUnfocused)
      {
        VisualStateHelper.GoToState(this, "InvalidUnfocused", useTransitions);
      }
      if (ValidationState == ValidationState.InvalidFocused)
      {
        VisualStateHelper.GoToState(this, "InvalidFocused", useTransitions);
      }
      if (ValidationState == ValidationState.Valid)
      {
        VisualStateHelper.GoToState(this, "Valid", useTransitions);
      }
    }

    /// <summary>
    /// Gets or sets the validation state of C1ValidationDecorator control. 
    /// Possible values are defined by a ValidationState enumeration.
    /// </summary>
    public ValidationState ValidationState
    {
      get
      {
        return (ValidationState)GetValue(ValidationStateProperty);
      }
      set
      {
        SetValue(ValidationStateProperty, value);
      }
    }

    /// <summary>
    /// Every change switches state with transitions, whether or not a template has been applied
    /// yet; the Loaded handler and OnApplyTemplate reapply the state later.
    /// </summary>
    private static void OnValidationStatePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var c1VD = d as C1ValidationDecorator;
      c1VD.ChangeVisualStateValidationStates(true);
    }

    /// <summary>
    /// Gets or sets the element, which will be checked on validity.
    /// </summary>
    public FrameworkElement Target
    {
      get
      {
        return (FrameworkElement)GetValue(TargetProperty);
      }
      set
      {
        SetValue(TargetProperty, value);
      }
    }

    /// <summary>
    /// Gets or sets the degree of roundness of the ValidationDecorator's corners.
    /// </summary>
    public CornerRadius CornerRadius
    {
      get
      {
        return (CornerRadius)GetValue(CornerRadiusProperty);
      }
      set
      {
        SetValue(CornerRadiusProperty, value);
      }
    }

		/// <summary>
		/// Initializes a new instance of the C1ValidationDecorator class.
		/// </summary>
		public C1ValidationDecorator( )
		{
			// Set the DefaultStyleKey used by the control
			this.DefaultStyleKey = typeof( C1ValidationDecorator );

            // Reapplies the current state without animation once the control is loaded, which
            // covers values set before the template existed.
            this.Loaded += (sender, args) => ChangeVisualStateValidationStates(false);
		}

		/// <summary>
		/// When overridden in a derived class, is invoked whenever application code or internal processes (such as
		/// a rebuilding layout pass) call ApplyTemplate. In simplest terms, this means the method is called just
		/// before a UI element displays in an application.
		/// </summary>
		public override void OnApplyTemplate( )
		{
			string errors = string.Empty;
			// The base call must come first so the template's visual states exist before the state
			// is applied below.
			base.OnApplyTemplate( );

			this._isLoaded = true;
			if( !string.IsNullOrEmpty( errors ) )
			{
				this._isLoaded = false;
				if( !DesignerProperties.GetIsInDesignMode( this ) )
				{
					throw new InvalidOperationException( string.Format( CultureInfo.InvariantCulture, "Template cannot be applied to C1ValidationDecorator.\nDetails: {0}", new object[ ] { errors } ) );
				}
			}
			else
			{
        // Applies the state without transitions, so a freshly templated control shows its current
        // validity at once.
        this.ChangeVisualStateValidationStates(false);
			}
		}
	}
}
