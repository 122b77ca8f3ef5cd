/*
 * A WPF spin-box control that holds a nullable double kept inside optional MinValue and MaxValue
 * bounds, with up and down buttons and a text box taken from its template. The clamping lives in
 * the CLR setters of Value, MinValue and MaxValue. The property-changed callbacks then re-clamp
 * Value, raise ValueChanged and copy the value into the text box. OnApplyTemplate must run before
 * the buttons and text box are wired up, and until then only the properties change. Typing, clicks
 * and bound bounds all end up in the Value setter, so the same range rules apply to each path.
 */
using System;

namespace Bellarix.WaterMarker.Controls
{
    [System.Windows.TemplatePart(Name = NumericUpDown.UPBUTTONNAME, Type = typeof(System.Windows.Controls.Primitives.ButtonBase))]
    [System.Windows.TemplatePart(Name = NumericUpDown.VALUETEXTBOXNAME, Type = typeof(System.Windows.Controls.TextBox))]
    [System.Windows.TemplatePart(Name = NumericUpDown.DOWNBUTTONNAME, Type = typeof(System.Windows.Controls.Primitives.ButtonBase))]
    public class NumericUpDown : System.Windows.Controls.Control
    {

        #region Member Variables

        /// <summary>
        /// Part names looked up in OnApplyTemplate, and they must match the x:Name values in the
        /// control template; a missing part is simply left unwired.
        /// </summary>
        internal const string UPBUTTONNAME = "UpButton";
        internal const string DOWNBUTTONNAME = "DownButton";
        internal const string VALUETEXTBOXNAME = "ValueTextBox";
        /// <summary>
        /// Default null. The callback keeps the text box in step and raises ValueChanged whenever
        /// the stored value differs from the old one.
        /// </summary>
        public static readonly System.Windows.DependencyProperty ValueProperty = System.Windows.DependencyProperty.Register(
                  "Value",
                  typeof(double?),
                  typeof(NumericUpDown),
                  new System.Windows.UIPropertyMetadata(null, new System.Windows.PropertyChangedCallback(NumericUpDown.OnValueChanged)));
        public static readonly System.Windows.RoutedEvent ValueChangedEvent = System.Windows.EventManager.RegisterRoutedEvent(
                      "ValueChanged",
                      System.Windows.RoutingStrategy.Bubble,
                      typeof(System.Windows.RoutedEventHandler),
                      typeof(NumericUpDown));
        /// <summary>
        /// Template parts, each of which may be null when the template does not supply it, so every
        /// use checks for null first.
        /// </summary>
        private System.Windows.Controls.Primitives.ButtonBase upButton;
        private System.Windows.Controls.Primitives.ButtonBase downButton;
        private System.Windows.Controls.TextBox valueTextBox;
        #endregion //Member Variables

        #region Constructors

        /// <summary>
        /// Static constructor.
        /// </summary>
        static NumericUpDown()
        {
            //This OverrideMetadata call tells the system that this element wants to provide a style that is different than its base class.
            //This style is defined in themes\generic.xaml.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NumericUpDown), new System.Windows.FrameworkPropertyMetadata(typeof(NumericUpDown)));
        }
        #endregion //Constructors

        #region Properties

        #region Value
        public double? Value
        {
            get
            {
                return (double?)GetValue(ValueProperty);
            }
            set
            {
                // When nulls are not allowed, null becomes 0 clamped into range and is set again
                // through this setter. For example, with MinValue 5 and MaxValue 10, Max(5, 0) = 5
                // and Min(10, 5) = 5, so Value becomes 5.
                if (!value.HasValue && !this.AllowNullValue)
                {
                    Value = Math.Min(MaxValue ?? double.MaxValue, Math.Max(MinValue ?? double.MinValue, 0d));
                }
                else if (value.HasValue)
                {
                    // Clamps to the bounds, and an unset bound counts as unbounded. With MaxValue
                    // 10, setting 50 stores 10. Writes through SetValue or a binding skip this
                    // setter and are stored as given.
                    this.SetValue(ValueProperty, Math.Min(MaxValue ?? double.MaxValue, Math.Max(MinValue ?? double.MinValue, value.Value)));
                }
                else
                {
                    this.SetValue(ValueProperty, value);
                }
            }
        }

        private static void OnValueChanged(System.Windows.DependencyObject target, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            NumericUpDown nu = target as NumericUpDown;
            if (nu != null)
            {
                // The virtual hook runs first, so a derived class sees the change before any
                // ValueChanged handlers do.
                nu.OnValueChanged(e.OldValue as double?, e.NewValue as double?);

                nu.RaiseEvent(new System.Windows.RoutedEventArgs(NumericUpDown.ValueChangedEvent));

                if (nu.valueTextBox != null)
                {
                    double? newValue = e.NewValue as double?;

                    // A null or NaN value blanks the text box.
                    if (newValue.HasValue && !double.IsNaN(newValue.Value))
                    {
                        if (!string.IsNullOrEmpty(nu.valueTextBox.Text))
                        {
                            double old;
                            // The text is rewritten only when it does not already parse to the new
                            // value, so typed text such as "1.50" for 1.5 stays as the user typed
                            // it.
                            if (!double.TryParse(nu.valueTextBox.Text, out old) ||
                                old != newValue.Value)
                            {
                                nu.valueTextBox.Text = newValue.Value.ToString();
                            }
                        }
                        else
                        {
                            nu.valueTextBox.Text = newValue.Value.ToString();
                        }
                    }
                    else
                    {
                        nu.valueTextBox.Text = string.Empty;
                    }
                }
            }
        }
        /// <summary>
        /// Override point for derived controls, called with the old and new values before
        /// ValueChanged is raised.
        /// </summary>
        protected virtual void OnValueChanged(double? oldValue, double? newValue)
        {
        }

        /// <summary>
        /// Occurs when [value changed].
        /// </summary>
        public event System.Windows.RoutedEventHandler ValueChanged
        {
            add
            {
                this.AddHandler(NumericUpDown.ValueChangedEvent, value);
            }
            remove
            {
                this.RemoveHandler(NumericUpDown.ValueChangedEvent, value);
            }
        }
        #endregion //Value

        #region Methods
        public override void OnApplyTemplate()
        {
            // Removes the handlers from the previous template's parts before they are replaced, so
            // re-templating leaves no handlers on discarded parts and does not attach them twice.
            if (upButton != null)
            {
                upButton.Click -= new System.Windows.RoutedEventHandler(upButton_Click);
            }

            if (downButton != null)
            {
                downButton.Click -= new System.Windows.RoutedEventHandler(downButton_Click);
            }

            if (valueTextBox != null)
            {
                valueTextBox.TextChanged -= new System.Windows.Controls.TextChangedEventHandler(valueTextBox_TextChanged);
            }

            base.OnApplyTemplate();

            this.upButton = GetTemplateChild(NumericUpDown.UPBUTTONNAME) as System.Windows.Controls.Primitives.ButtonBase;
            this.downButton = GetTemplateChild(NumericUpDown.DOWNBUTTONNAME) as System.Windows.Controls.Primitives.ButtonBase;
            this.valueTextBox = GetTemplateChild(NumericUpDown.VALUETEXTBOXNAME) as System.Windows.Controls.TextBox;

            if (this.upButton != null)
            {
                upButton.Click += new System.Windows.RoutedEventHandler(upButton_Click);
            }
            if (this.downButton != null)
            {
                downButton.Click += new System.Windows.RoutedEventHandler(downButton_Click);
            }
            if (valueTextBox != null)
            {
                valueTextBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(valueTextBox_TextChanged);

                // The text box is filled once here because values set before the template was
                // applied had no text box to reach.
                if (this.Value.HasValue)
                {
                    valueTextBox.Text = this.Value.Value.ToString();
                }
                else
                {
                    valueTextBox.Text = string.Empty;
                }
            }
        }
        #endregion //Methods

        #region MinValue
        public static readonly System.Windows.DependencyProperty MinValueProperty = System.Windows.DependencyProperty.Register(
            "MinValue",
            typeof(double?),
            typeof(NumericUpDown),
            new System.Windows.UIPropertyMetadata(null, new System.Windows.PropertyChangedCallback(NumericUpDown.OnMinValueChanged)));
        public double? MinValue
        {
            get
            {
                return (double?)GetValue(NumericUpDown.MinValueProperty);
            }
            set
            {
                if (value.HasValue && !double.IsNaN(value.Value))
                {
                    // MinValue is capped at the current MaxValue. With MaxValue 10, setting 15
                    // stores 10. NaN or null clears the bound.
                    this.SetValue(NumericUpDown.MinValueProperty, Math.Min(MaxValue ?? double.MaxValue, value.Value));
                }
                else
                {
                    this.SetValue(NumericUpDown.MinValueProperty, null);
                }
            }
        }
        private static void OnMinValueChanged(System.Windows.DependencyObject target, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            NumericUpDown nu = target as NumericUpDown;
            // Re-clamps only when Value holds a real number or nulls are forbidden. A null or NaN
            // Value counts as 0 here, and the result goes through the Value setter, which clamps
            // it again.
            if (nu != null &&
                (nu.Value.HasValue && !double.IsNaN(nu.Value.Value) ||
                !nu.AllowNullValue))
            {
                nu.Value = Math.Min(nu.MaxValue.HasValue && !double.IsNaN(nu.MaxValue.Value) ? nu.MaxValue.Value : double.MaxValue, Math.Max(nu.MinValue.HasValue && !double.IsNaN(nu.MinValue.Value) ? nu.MinValue.Value : double.MinValue, nu.Value.HasValue && !double.IsNaN(nu.Value.Value) ? nu.Value.Value : 0d));
            }
        }
        #endregion //MinValue

        #region MaxValue
        public static readonly System.Windows.DependencyProperty MaxValueProperty = System.Windows.DependencyProperty.Register(
            "MaxValue",
            typeof(double?),
            typeof(NumericUpDown),
            new System.Windows.UIPropertyMetadata(null, new System.Windows.PropertyChangedCallback(NumericUpDown.OnMaxValueChanged)));
        public double? MaxValue
        {
            get
            {
                return (double?)GetValue(NumericUpDown.MaxValueProperty);
            }
            set
            {
                if (value.HasValue && !double.IsNaN(value.Value))
                {
                    // MaxValue is raised to at least the current MinValue. With MinValue 5,
                    // setting 2 stores 5.
                    this.SetValue(NumericUpDown.MaxValueProperty, Math.Max(MinValue ?? double.MinValue, value.Value));
                }
                else
                {
                    this.SetValue(NumericUpDown.MaxValueProperty, null);
                }
            }
        }
        private static void OnMaxValueChanged(System.Windows.DependencyObject target, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            NumericUpDown nu = target as NumericUpDown;
            // Same re-clamping rule as for MinValue. For example, Value 8 with MaxValue changed to
            // 6 becomes 6.
            if (nu != null &&
                (nu.Value.HasValue && !double.IsNaN(nu.Value.Value) ||
                !nu.AllowNullValue))
            {
                nu.Value = Math.Min(nu.MaxValue.HasValue && !double.IsNaN(nu.MaxValue.Value) ? nu.MaxValue.Value : double.MaxValue, Math.Max(nu.MinValue.HasValue && !double.IsNaN(nu.MinValue.Value) ? nu.MinValue.Value : double.MinValue, nu.Value.HasValue && !double.IsNaN(nu.Value.Value) ? nu.Value.Value : 0d));
            }
        }
        #endregion //MaxValue

        #region ChangeValue
        /// <summary>
        /// Step added or subtracted by the buttons, with a default of 1. It is not checked for sign
        /// or NaN.
        /// </summary>
        public static readonly System.Windows.DependencyProperty ChangeValueProperty = System.Windows.DependencyProperty.Register(
            "ChangeValue",
            typeof(double),
            typeof(NumericUpDown),
            new System.Windows.UIPropertyMetadata(1d));
        public double ChangeValue
        {
            get
            {
                return (double)GetValue(NumericUpDown.ChangeValueProperty);
            }
            set
            {
                SetValue(NumericUpDown.ChangeValueProperty, value);
            }
        }
        #endregion //ChangeValue

        #region AllowNullValue
        /// <summary>
        /// Defaults to true, so Value may start and stay null.
        /// </summary>
        public static readonly System.Windows.DependencyProperty AllowNullValueProperty = System.Windows.DependencyProperty.Register(
            "AllowNullValue",
            typeof(bool),
            typeof(NumericUpDown),
            new System.Windows.UIPropertyMetadata(true, new System.Windows.PropertyChangedCallback(NumericUpDown.OnAllowNullValueChanged)));
        public bool AllowNullValue
        {
            get
            {
                return (bool)GetValue(NumericUpDown.AllowNullValueProperty);
            }
            set
            {
                SetValue(NumericUpDown.AllowNullValueProperty, value);
            }
        }
        private static void OnAllowNullValueChanged(System.Windows.DependencyObject target, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            NumericUpDown nu = target as NumericUpDown;
            // Turning nulls off while Value is null or NaN sets 0, and the Value setter then
            // clamps it into range.
            if (nu != null &&
                !((bool)e.NewValue) &&
                (!nu.Value.HasValue || double.IsNaN(nu.Value.Value)))
            {
                nu.Value = 0d;
            }
        }
        #endregion //AllowNullValue
        #endregion //Properties

        #region Events
        private void valueTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Only edits made while the text box has focus are pushed into Value. Text written by
            // the value callback while the box is unfocused therefore does not feed back.
            if (this.valueTextBox.IsFocused)
            {
                // Empty text clears Value only when nulls are allowed. Otherwise "" fails to parse
                // and the text is restored from Value.
                if (string.IsNullOrEmpty(valueTextBox.Text) &&
                    this.AllowNullValue)
                {
                    Value = null;
                }
                else
                {
                    double val;
                    // Parsing uses the current culture. A value outside the bounds is clamped, and
                    // the callback then rewrites the text, for example typing 50 with MaxValue 10
                    // shows 10.
                    if (Double.TryParse(valueTextBox.Text, out val))
                    {
                        Value = val;
                    }
                    else
                    {
                        // Unparseable text is replaced by the current value, or by an empty string
                        // when Value is null.
                        valueTextBox.Text = this.Value.ToString();
                    }
                }
            }
        }
        private void downButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // With a value, subtracts one step and the setter clamps the result. From null, it
            // jumps to MaxValue if set, else to 0 when MinValue is at most 0, else to MinValue, so
            // MinValue 3 with no MaxValue gives 3.
            if (this.Value.HasValue)
            {
                this.Value = ((this.Value != null ? this.Value.Value : (this.MaxValue ?? 0)) - this.ChangeValue);
            }
            else if (this.MaxValue.HasValue)
            {
                this.Value = this.MaxValue.Value;
            }
            else if (this.MinValue.HasValue &&
                     this.MinValue.Value <= 0)
            {
                this.Value = 0d;
            }
            else if (this.MinValue.HasValue)
            {
                this.Value = this.MinValue.Value;
            }
            else
            {
                this.Value = 0d;
            }
        }
        private void upButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Mirrors the down button. From null, it goes to MinValue if set, else to 0 when
            // MaxValue is at least 0, else to MaxValue, so MaxValue -4 with no MinValue gives -4.
            if (this.Value.HasValue)
            {
                this.Value = ((this.Value != null ? this.Value.Value : (this.MinValue ?? 0)) + this.ChangeValue);
            }
            else if (this.MinValue.HasValue)
            {
                this.Value = this.MinValue.Value;
            }
            else if (this.MaxValue.HasValue &&
                     this.MaxValue.Value >= 0)
            {
                this.Value = 0d;
            }
            else if (this.MaxValue.HasValue)
            {
                this.Value = this.MaxValue.Value;
            }
            else
            {
                this.Value = 0d;
            }
        }
        #endregion
    }
}
