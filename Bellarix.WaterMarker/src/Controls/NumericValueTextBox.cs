/*
 * Turns a TextBox into a numeric editor whose nullable Value stays inside optional MinValue and
 * MaxValue bounds, rounded to whole numbers when decimals are not accepted. Typed text becomes
 * Value only when Return is pressed or focus leaves. Each Value change rewrites Text and a rounded
 * DisplayedText, raises ValueChanged and recomputes PercentValue, the value's fraction of the
 * range. PercentValue in turn sizes the template's PercentIndicator element as a proportional bar.
 * Pressing on an unfocused box and dragging at least three pixels changes Value by StepValue per
 * pixel, while a plain click focuses it and places the caret.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Bellarix.WaterMarker.Controls
{
    /// <summary>
    /// The template may supply an element with this name; its width is driven to show where Value
    /// sits between the bounds.
    /// </summary>
    [TemplatePart(Name = PERCENTINDICATORNAME, Type = typeof(FrameworkElement))]
    public class NumericValueTextBox : TextBox
    {
        #region Const

        private const string PERCENTINDICATORNAME = "PercentIndicator";

        #endregion

        #region Private fields

        /// <summary>
        /// Null when the applied template has no PercentIndicator element, in which case the bar
        /// code does nothing.
        /// </summary>
        private FrameworkElement percentIndicator;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Fetched after base.OnApplyTemplate so the new template's parts exist, and sized at
            // once rather than waiting for a value change.
            percentIndicator = GetTemplateChild(PERCENTINDICATORNAME) as FrameworkElement;
            UpdatePercentIndicator();
        }

        protected override System.Windows.Size ArrangeOverride(System.Windows.Size arrangeBounds)
        {
            // Runs after each arrange pass, so the bar follows changes in its parent's
            // ActualWidth, such as a resize.
            Size size = base.ArrangeOverride(arrangeBounds);
            UpdatePercentIndicator();
            return size;
        }

        private void UpdatePercentIndicator()
        {
            if (percentIndicator != null)
            {
                // Alignment and margin are forced so that width alone shows the fraction from the
                // parent's left edge. Example: PercentValue 0.25 in a parent 120 pixels wide gives
                // a 30 pixel bar.
                percentIndicator.HorizontalAlignment = HorizontalAlignment.Left;
                percentIndicator.VerticalAlignment = VerticalAlignment.Stretch;
                percentIndicator.Margin = new Thickness(0.0);
                var parent = System.Windows.Media.VisualTreeHelper.GetParent(percentIndicator) as FrameworkElement;
                if (parent != null)
                {
                    percentIndicator.Width = parent.ActualWidth * PercentValue;
                }

                // The bar is hidden unless both bounds and a value are set, since the fraction
                // means nothing otherwise.
                PercentControlVisibility = MinValue.HasValue && MaxValue.HasValue && Value.HasValue ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        #endregion

        #region Static fields

        #region MinValue dependency property

        /// <summary>
        /// Null leaves the lower side unbounded, and GetMinValue then reports double.MinValue.
        /// </summary>
        public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register("MinValue", typeof(double?), typeof(NumericValueTextBox),
          new UIPropertyMetadata(null, OnMinValueChanged));

        public double? MinValue
        {
            get { return (double?)GetValue(MinValueProperty); }
            // NaN becomes null, and a minimum above the current maximum is lowered to it, so with
            // MaxValue 10 setting 15 stores 10. This clamping lives in the property setter, so it
            // applies only to writes made through it.
            set { SetValue(MinValueProperty, value.HasValue && !double.IsNaN(value.Value) ? (double?)Math.Min(value.Value, GetMaxValue()) : null); }
        }

        private static void OnMinValueChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = target as NumericValueTextBox;
            if (ctrl != null)
            {
                if (ctrl.Value.HasValue && !double.IsNaN(ctrl.Value.Value))
                {
                    // Assigning through the Value setter re-clamps to the new bounds and
                    // re-applies rounding; if the result differs, OnValueChanged runs again from
                    // inside this handler.
                    ctrl.Value = Math.Min(ctrl.GetMaxValue(), Math.Max(ctrl.GetMinValue(), ctrl.Value.Value));
                }
                ctrl.UpdatePercentForBounds();
            }
        }

        #endregion

        #region MaxValue dependency property

        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register("MaxValue", typeof(double?), typeof(NumericValueTextBox),
          new UIPropertyMetadata(null, OnMaxValueChanged));

        public double? MaxValue
        {
            get { return (double?)GetValue(MaxValueProperty); }
            // Mirror of the MinValue setter: NaN becomes null, and a maximum below the current
            // minimum is raised to it.
            set { SetValue(MaxValueProperty, value.HasValue && !double.IsNaN(value.Value) ? (double?)Math.Max(value.Value, GetMinValue()) : null); }
        }

        private static void OnMaxValueChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = target as NumericValueTextBox;
            if (ctrl != null)
            {
                if (ctrl.Value.HasValue && !double.IsNaN(ctrl.Value.Value))
                {
                    // Same re-clamp as for MinValue, so a value of 80 becomes 50 when MaxValue
                    // drops to 50.
                    ctrl.Value = Math.Min(ctrl.GetMaxValue(), Math.Max(ctrl.GetMinValue(), ctrl.Value.Value));
                }
                ctrl.UpdatePercentForBounds();
            }
        }

        #endregion

        /// <summary>
        /// A missing bound is treated as the widest double range, so clamping against it leaves any
        /// value unchanged.
        /// </summary>
        private double GetMinValue()
        {
            return this.MinValue.HasValue && !double.IsNaN(this.MinValue.Value) ? this.MinValue.Value : double.MinValue;
        }

        private double GetMaxValue()
        {
            return this.MaxValue.HasValue && !double.IsNaN(this.MaxValue.Value) ? this.MaxValue.Value : double.MaxValue;
        }

        /// <summary>
        /// A value that stays inside new bounds raises no change, so after a bound changes the
        /// bar's proportion is worked out again here.
        /// </summary>
        private void UpdatePercentForBounds()
        {
            if (this.MinValue != null && this.MaxValue != null && this.Value != null)
            {
                // Example: MinValue 10, MaxValue 30 and Value 15 give (15 - 10) / 20 = 0.25.
                this.PercentValue = (this.Value.Value - this.MinValue.Value) / (this.MaxValue.Value - this.MinValue.Value);
            }
        }

        #region Value dependency property

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double?), typeof(NumericValueTextBox),
          new UIPropertyMetadata(null, OnValueChanged));

        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            // NaN or null gives null; otherwise the value is rounded when AcceptDecimalValue is
            // false and then clamped. Example: bounds 0 to 10 with decimals off turn 12.6 into 13
            // and then 10.
            set { SetValue(ValueProperty, value.HasValue && !double.IsNaN(value.Value) ? (double?)Math.Min(GetMaxValue(), Math.Max(GetMinValue(), AcceptDecimalValue ? value.Value : Math.Round(value.Value))) : null); }
        }

        private static void OnValueChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = target as NumericValueTextBox;
            if (ctrl != null)
            {
                if (ctrl.Value.HasValue && !double.IsNaN(ctrl.Value.Value))
                {
                    // Text keeps full precision while DisplayedText is rounded. A null value
                    // clears both.
                    ctrl.Text = ctrl.Value.Value.ToString();
                    // Math.Round accepts only 0 to 15 digits, so any other DisplayedDecimals value
                    // throws here.
                    if (ctrl.DisplayedDecimals != null)
                    {
                        ctrl.DisplayedText = Math.Round(ctrl.Value.Value, ctrl.DisplayedDecimals.Value).ToString();
                    }
                    else
                    {
                        ctrl.DisplayedText = ctrl.Value.Value.ToString();
                    }
                }
                else
                {
                    ctrl.Text = string.Empty;
                    ctrl.DisplayedText = string.Empty;
                }

                ctrl.OnValueChanged(e.OldValue as double?, e.NewValue as double?);

                // Handlers see the updated Text and DisplayedText but still the old PercentValue,
                // which is set after this.
                ctrl.RaiseEvent(new RoutedEventArgs(ValueChangedEvent));

                if (ctrl.MinValue != null && ctrl.MaxValue != null && ctrl.Value != null)
                {
                    ctrl.PercentValue = (ctrl.Value.Value - ctrl.MinValue.Value) / (ctrl.MaxValue.Value - ctrl.MinValue.Value);
                }
                else
                {
                    // Without both bounds and a value the fraction falls back to the middle, while
                    // the bar itself is collapsed.
                    ctrl.PercentValue = 0.5;
                }
            }
        }

        private void OnValueChanged(double? oldValue, double? newValue)
        {
        }
        #endregion

        #region ValueChanged event

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NumericValueTextBox));

        public event RoutedEventHandler ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        #endregion

        #region StepValue dependency property

        /// <summary>
        /// Change in Value for each whole pixel of drag along the dominant axis.
        /// </summary>
        public static readonly DependencyProperty StepValueProperty = DependencyProperty.Register("StepValue", typeof(double), typeof(NumericValueTextBox),
          new UIPropertyMetadata((double)1));

        public double StepValue
        {
            get { return (double)GetValue(StepValueProperty); }
            set { SetValue(StepValueProperty, value); }
        }
        #endregion

        #region Text dependency property

        /// <summary>
        /// Within this class Text reads and writes the TextBox text directly; the attributes keep
        /// it out of designers and editor completion.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        private new string Text
        {
            get { return base.Text; }
            set { base.Text = value; }
        }
        #endregion

        #region AcceptEmptyValue dependency property

        /// <summary>
        /// When true, committing empty text clears Value; when false, empty text is reverted to the
        /// current value.
        /// </summary>
        public static readonly DependencyProperty AcceptEmptyValueProperty = DependencyProperty.Register("AcceptEmptyValue", typeof(bool), typeof(NumericValueTextBox),
          new UIPropertyMetadata(true));

        public bool AcceptEmptyValue
        {
            get { return (bool)GetValue(AcceptEmptyValueProperty); }
            set { SetValue(AcceptEmptyValueProperty, value); }
        }
        #endregion
        #region AcceptDecimalValue dependency property

        /// <summary>
        /// When false, every value assigned through the Value property is rounded to a whole number
        /// before clamping; Math.Round rounds halves to even, so 2.5 becomes 2.
        /// </summary>
        public static readonly DependencyProperty AcceptDecimalValueProperty = DependencyProperty.Register("AcceptDecimalValue", typeof(bool), typeof(NumericValueTextBox),
          new UIPropertyMetadata(true));

        public bool AcceptDecimalValue
        {
            get { return (bool)GetValue(AcceptDecimalValueProperty); }
            set { SetValue(AcceptDecimalValueProperty, value); }
        }
        #endregion

        #region DisplayedDecimals dependency property

        /// <summary>
        /// Digits kept in DisplayedText, with null showing the value in full. It is read only when
        /// Value changes, so changing it alone does not refresh DisplayedText.
        /// </summary>
        public static readonly DependencyProperty DisplayedDecimalsProperty = DependencyProperty.Register("DisplayedDecimals", typeof(int?), typeof(NumericValueTextBox),
          new UIPropertyMetadata(null));

        public int? DisplayedDecimals
        {
            get { return (int?)GetValue(DisplayedDecimalsProperty); }
            set { SetValue(DisplayedDecimalsProperty, value); }
        }
        #endregion

        #region DisplayedText read-only dependency property

        /// <summary>
        /// Written only from the Value change handler; a template can show it in place of the
        /// full-precision Text.
        /// </summary>
        public static readonly DependencyProperty DisplayedTextProperty = DependencyProperty.Register("DisplayedText", typeof(string), typeof(NumericValueTextBox),
          new UIPropertyMetadata(string.Empty));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string DisplayedText
        {
            get { return (string)GetValue(DisplayedTextProperty); }
            private set { SetValue(DisplayedTextProperty, value); }
        }
        #endregion

        #endregion

        #region Constructors
        public NumericValueTextBox()
        {
            // Value still holds its null default here, so this normally leaves Text empty.
            if (this.Value != null && !double.IsNaN(this.Value.Value))
            {
                this.Text = Value.Value.ToString();
            }
            else
            {
                this.Text = string.Empty;
            }
        }

        static NumericValueTextBox()
        {
            // Makes WPF look up the theme style keyed by this type, which supplies the template
            // and its PercentIndicator part.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NumericValueTextBox), new FrameworkPropertyMetadata(typeof(NumericValueTextBox)));
        }
        #endregion

        #region Overrides

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Return commits the typed text. Text that does not parse is reverted to the current
            // value, and empty text empties Value when AcceptEmptyValue allows it and is
            // reverted otherwise. Parsing follows the current culture.
            if (e.Key == Key.Return)
            {
                if (!string.IsNullOrEmpty(this.Text))
                {
                    double parsedValue = 0;
                    if (double.TryParse(this.Text, out parsedValue))
                    {
                        this.Value = parsedValue;
                    }
                }
                else if (this.AcceptEmptyValue)
                {
                    this.Value = null;
                }
                // Text is rewritten from Value so the box shows the clamped and rounded result, or
                // the previous value when parsing failed.
                this.Text = (this.Value != null && !double.IsNaN(this.Value.Value)) ? this.Value.Value.ToString() : string.Empty;
                // Marking Return handled keeps it from reaching the TextBox's own key handling.
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            // Leaving the box commits the text by the same rules as Return.
            if (!string.IsNullOrEmpty(this.Text))
            {
                double parsedValue = 0;
                if (double.TryParse(this.Text, out parsedValue))
                {
                    this.Value = parsedValue;
                }
            }
            else if (this.AcceptEmptyValue)
            {
                this.Value = null;
            }
            this.Text = (this.Value != null && !double.IsNaN(this.Value.Value)) ? this.Value.Value.ToString() : string.Empty;
            base.OnLostFocus(e);
        }

        #region MouseMove Processing
        /// <summary>
        /// Position of the last processed mouse event in this control's coordinates, used as the
        /// origin of the next drag step.
        /// </summary>
        private Point mouseLastPosition = new Point();
        /// <summary>
        /// Set by a press on an unfocused box until the press turns into a drag or a click.
        /// </summary>
        private bool movePending = false;
        /// <summary>
        /// True while a drag holds mouse capture and changes Value.
        /// </summary>
        private bool moveChange = false;

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Only an unfocused box starts a drag; the press is marked handled so the TextBox
            // neither takes focus nor starts a selection yet.
            if (!IsFocused && !IsKeyboardFocusWithin)
            {
                e.Handled = true;
                mouseLastPosition = e.GetPosition(this);
                movePending = true;
            }
            base.OnPreviewMouseLeftButtonDown(e);
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            // Entering the control ends a drag and cancels a pending press, so later moves start
            // nothing.
            if (moveChange)
            {
                ReleaseMouseCapture();
                moveChange = false;
            }
            if (movePending)
            {
                movePending = false;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (movePending)
            {
                Point newPosition = e.GetPosition(this);
                // Three pixels of movement separate a drag from a click; past that the mouse is
                // captured so moves outside the control still arrive.
                if (Point.Subtract(newPosition, this.mouseLastPosition).Length >= 3)
                {
                    movePending = false;
                    CaptureMouse();
                    moveChange = true;
                    mouseLastPosition = newPosition;
                }
            }
            if (moveChange)
            {
                Point mousePosition = e.GetPosition(this);
                Vector offset = Point.Subtract(mousePosition, this.mouseLastPosition);
                var dif = 0.0;
                // Only the larger axis counts, and upward motion raises the value because screen Y
                // grows downward. Example: 4 pixels right and 1 down give 4 steps, so with
                // StepValue 0.5 Value grows by 2.
                if (Math.Abs(offset.X) > Math.Abs(offset.Y))
                    dif = offset.X;
                else
                    dif = -offset.Y;
                // A null Value stays null, since adding to a null double? yields null. Offsets are
                // rounded, so a move under half a pixel adds nothing while the origin still moves
                // on.
                this.Value = this.Value + Math.Round(dif) * this.StepValue;
                this.mouseLastPosition = mousePosition;
            }

            base.OnMouseMove(e);
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Releasing ends a drag, and a press that never became a drag is handled as a click.
            if (moveChange)
                this.ReleaseMouseCapture();
            moveChange = false;
            if (movePending)
            {
                movePending = false;
                this.Focus();
                // With snapToText true the index is that of the nearest character, so the caret
                // lands close to the click point.
                var index = GetCharacterIndexFromPoint(e.GetPosition(this), true);
                this.SelectionStart = index;
                this.SelectionLength = 0;
            }
            base.OnPreviewMouseLeftButtonUp(e);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
        }
        #endregion
        #endregion

        #region PercentValue dependency property

        /// <summary>
        /// Fraction of the range the value covers, normally 0 to 1 because Value is clamped; only
        /// the control sets it.
        /// </summary>
        public static readonly DependencyProperty PercentValueProperty = DependencyProperty.Register("PercentValue", typeof(double), typeof(NumericValueTextBox),
          new UIPropertyMetadata(0.0, OnPercentValueChanged));

        public double PercentValue
        {
            get { return (double)GetValue(PercentValueProperty); }
            private set { SetValue(PercentValueProperty, value); }
        }

        private static void OnPercentValueChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = target as NumericValueTextBox;
            if (ctrl != null)
            {
                // Each change resizes the bar at once rather than waiting for the next arrange.
                ctrl.UpdatePercentIndicator();
            }
        }

        #endregion

        #region PercentControlVisibility dependency property

        /// <summary>
        /// Starts Visible; when the template has the indicator part, UpdatePercentIndicator sets it
        /// to Collapsed whenever a bound or the value is missing.
        /// </summary>
        public static readonly DependencyProperty PercentControlVisibilityProperty = DependencyProperty.Register("PercentControlVisibility", typeof(Visibility), typeof(NumericValueTextBox),
          new UIPropertyMetadata(Visibility.Visible));

        public System.Windows.Visibility PercentControlVisibility
        {
            get { return (System.Windows.Visibility)GetValue(PercentControlVisibilityProperty); }
            set { SetValue(PercentControlVisibilityProperty, value); }
        }
        #endregion
    }
}
