/*
 * Implements a templated WPF color picker built around SelectedColor and its split into Hue,
 * Saturation and Brightness, which the input handlers map onto a 0–255 scale. OnApplyTemplate
 * finds the named template parts and wires them up. The hue slider drives Hue, clicks and drags in
 * the color table drive Saturation and Brightness, and four numeric boxes edit the red, green,
 * blue and alpha bytes. Each HSB change rebuilds SelectedColor while lockColorSet is raised, then
 * SetControlsToColor redraws the table and moves the indicator. A toggle button starts screen
 * sampling: mouse moves over a target element copy the pixel under the cursor into SelectedColor
 * until a click ends it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Input;

namespace Bellarix.WaterMarker.Controls
{
    /// <summary>
    /// Every part is optional. OnApplyTemplate casts each one with as, and attaches a part's
    /// handlers only when that part was found, so a template can leave out any of them.
    /// </summary>
    [TemplatePart(Name = COLORINDICATORNAME, Type = typeof(FrameworkElement))]
    [TemplatePart(Name = COLORTABLEPANELNAME, Type = typeof(Panel))]
    [TemplatePart(Name = COLORSLIDERNAME, Type = typeof(Slider))]
    [TemplatePart(Name = REDCONTROLNAME, Type = typeof(NumericValueTextBox))]
    [TemplatePart(Name = GREENCONTROLNAME, Type = typeof(NumericValueTextBox))]
    [TemplatePart(Name = BLUECONTROLNAME, Type = typeof(NumericValueTextBox))]
    [TemplatePart(Name = ALPHACONTROLNAME, Type = typeof(NumericValueTextBox))]
    [TemplatePart(Name = PICKCOLORBUTTONNAME, Type = typeof(ToggleButton))]
    public class ColorPickerControl : Control
    {
        #region Constants

        /// <summary>
        /// Each name must match an x:Name in the control template. On a mismatch the matching field
        /// stays null and that feature stays inactive without any error.
        /// </summary>
        private const string COLORINDICATORNAME = "ColorIndicator";
        private const string COLORTABLEPANELNAME = "ColorTablePanel";
        private const string COLORSLIDERNAME = "ColorSlider";
        private const string REDCONTROLNAME = "RedControl";
        private const string GREENCONTROLNAME = "GreenControl";
        private const string BLUECONTROLNAME = "BlueControl";
        private const string ALPHACONTROLNAME = "AlphaControl";
        private const string PICKCOLORBUTTONNAME = "PickColorToggleButton";

        #endregion

        #region Member Variables

        /// <summary>
        /// These fields are filled by OnApplyTemplate and stay null until a template is applied.
        /// SelectedColor can change before that, which is why OnSelectedColorChanged checks each
        /// box for null.
        /// </summary>
        private FrameworkElement ColorIndicator;
        private Panel ColorTablePanel;
        private Slider ColorSlider;
        private NumericValueTextBox RedControl;
        private NumericValueTextBox GreenControl;
        private NumericValueTextBox BlueControl;
        private NumericValueTextBox AlphaControl;
        private ToggleButton PickColorToggleButton;

        #endregion

        #region Constructors

        /// <summary>
        /// The control's default style is looked up under its own type rather than under Control's,
        /// so a theme style keyed on ColorPickerControl supplies the template.
        /// </summary>
        static ColorPickerControl()
        {
            // set the default value for the DefaultStyleKey property
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(ColorPickerControl),
                new FrameworkPropertyMetadata(
                    typeof(ColorPickerControl)
                    )
                );
        }

        #endregion

        #region Methods

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // The base handler runs first, so any focus it sets counts before the check below.
            base.OnPreviewMouseLeftButtonDown(e);

            // Only take focus when it is not already inside the control, so a click into a numeric
            // box does not pull focus away from that box.
            if (!IsKeyboardFocusWithin && !IsKeyboardFocused)
                Focus();
        }

        #endregion

        #region Properties (Dependency)

        public Color OldColor
        {
            get { return (Color)GetValue(OldColorProperty); }
            set { SetValue(OldColorProperty, value); }
        }

        /// <summary>
        /// WPF does not call the changed callback for a default value. OldColorBrush therefore
        /// stays null until OldColor is set to something other than Black.
        /// </summary>
        public static readonly DependencyProperty OldColorProperty =
            DependencyProperty.Register("OldColor",
            typeof(Color), typeof(ColorPickerControl),
            new UIPropertyMetadata(Colors.Black, OnOldColorChanged));

        private static void OnOldColorChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            ColorPickerControl control = target as ColorPickerControl;
            if (control != null)
            {
                // A new brush is made on every change, and the template can bind to OldColorBrush
                // to show the previous color.
                control.OldColorBrush = new SolidColorBrush((Color)e.NewValue);
            }
        }

        public Color SelectedColor
        {
            get { return (Color)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        /// <summary>
        /// As with OldColor, the Black default does not run OnSelectedColorChanged, so
        /// SelectedColorBrush is null until the first real change.
        /// </summary>
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register("SelectedColor",
            typeof(Color), typeof(ColorPickerControl),
            new UIPropertyMetadata(Colors.Black, OnSelectedColorChanged));

        // Create a custom routed event by first registering a RoutedEventID
        // This event uses the bubbling routing strategy
        public static readonly RoutedEvent SelectedColorChangedEvent = EventManager.RegisterRoutedEvent(
            "SelectedColorChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ColorPickerControl));

        // Provide CLR accessors for the event
        public event RoutedEventHandler SelectedColorChanged
        {
            add { AddHandler(SelectedColorChangedEvent, value); }
            remove { RemoveHandler(SelectedColorChangedEvent, value); }
        }

        private static void OnSelectedColorChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            ColorPickerControl control = target as ColorPickerControl;
            if (control != null)
            {
                // Internal state is updated before the event is raised, so SelectedColorChanged
                // handlers already see the new brush, HSB values and numeric boxes.
                control.OnSelectedColorChanged((Color)e.OldValue, (Color)e.NewValue);
                control.RaiseEvent(new RoutedEventArgs(SelectedColorChangedEvent));
            }
        }

        /// <summary>
        /// The brush is always refreshed. The HSB values are only re-derived when the change did
        /// not come from an HSB callback. Those callbacks raise lockColorSet because the color was
        /// just built from Hue, Saturation and Brightness. Converting it back would assign all
        /// three again, and any value that came out different would fire its callback and rebuild
        /// the color once more.
        /// </summary>
        private void OnSelectedColorChanged(Color oldValue, Color newValue)
        {
            SelectedColorBrush = new SolidColorBrush(newValue);
            if (!lockColorSet)
            {
                // Each of the three assignments below fires its own changed callback when the
                // value differs, and that callback sets lockColorSet itself.
                HSBA hsb = ColorConverter.ToHSB(newValue);
                Hue = hsb.Hue;
                Saturation = hsb.Saturation;
                Brightness = hsb.Brightness;
            }

            // Set the value of the NumericValueTextBoxes
            if(RedControl != null)
                RedControl.Value =  newValue.R;
            if(GreenControl != null)
                GreenControl.Value = newValue.G;
            if(BlueControl != null)
                BlueControl.Value = newValue.B;
            // Writing the current bytes into the boxes keeps them in step with colors set from
            // code, from the table or by screen sampling. Each box's ValueChanged handler compares
            // against SelectedColor and stops when the byte already matches.
            if(AlphaControl != null)
                AlphaControl.Value = newValue.A;
        }

        /// <summary>
        /// The setter is private, so the brush can only be produced by OnOldColorChanged.
        /// </summary>
        public Brush OldColorBrush
        {
            get { return (Brush)GetValue(OldColorBrushProperty); }
            private set { SetValue(OldColorBrushProperty, value); }
        }

        public static readonly DependencyProperty OldColorBrushProperty =
            DependencyProperty.Register("OldColorBrush",
            typeof(Brush), typeof(ColorPickerControl),
            new UIPropertyMetadata(null));

        /// <summary>
        /// The setter is private, so the brush is only ever written from OnSelectedColorChanged.
        /// </summary>
        public Brush SelectedColorBrush
        {
            get { return (Brush)GetValue(SelectedColorBrushProperty); }
            private set { SetValue(SelectedColorBrushProperty, value); }
        }

        public static readonly DependencyProperty SelectedColorBrushProperty =
            DependencyProperty.Register("SelectedColorBrush",
            typeof(Brush), typeof(ColorPickerControl),
            new UIPropertyMetadata(null));

        /// <summary>
        /// When this is true, OnSelectedColorChanged must not write Hue, Saturation or Brightness.
        /// It is true only while an HSB callback assigns SelectedColor.
        /// </summary>
        private bool lockColorSet = false;

        /// <summary>
        /// Hue uses a 0–255 scale, matching the slider range set in CreateSliderBackground, not
        /// degrees.
        /// </summary>
        public double Hue
        {
            get { return (double)GetValue(HueProperty); }
            set { SetValue(HueProperty, value); }
        }

        public static readonly DependencyProperty HueProperty =
            DependencyProperty.Register("Hue",
            typeof(double), typeof(ColorPickerControl),
            new UIPropertyMetadata(0d, OnHueChanged));

        /// <summary>
        /// Rebuilds SelectedColor from the new hue and the current saturation and brightness,
        /// keeping the existing alpha byte. The table's gradient depends on Hue, so
        /// SetControlsToColor runs after the lock is released.
        /// </summary>
        private static void OnHueChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            ColorPickerControl control = target as ColorPickerControl;
            if (control != null)
            {
                control.lockColorSet = true;
                control.SelectedColor = ColorConverter.FromHSB(
                    new HSBA()
                    {
                        Alpha = control.SelectedColor.A,
                        Hue = control.Hue,
                        Saturation = control.Saturation,
                        Brightness = control.Brightness,
                    });
                control.lockColorSet = false;

                // This redraws the color table for the new hue and realigns the slider.
                control.SetControlsToColor();
            }
        }

        /// <summary>
        /// Saturation is 0 at the table's left edge and 255 at its right edge.
        /// </summary>
        public double Saturation
        {
            get { return (double)GetValue(SaturationProperty); }
            set { SetValue(SaturationProperty, value); }
        }
        public static readonly DependencyProperty SaturationProperty =
            DependencyProperty.Register("Saturation",
            typeof(double), typeof(ColorPickerControl),
            new UIPropertyMetadata(0d,OnSaturationChanged));
        /// <summary>
        /// Follows the same sequence as OnHueChanged: lock, rebuild the color with alpha kept,
        /// unlock, then redraw so the indicator moves horizontally.
        /// </summary>
        private static void OnSaturationChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            ColorPickerControl control = target as ColorPickerControl;

            if (control != null)
            {
                control.lockColorSet = true;
                control.SelectedColor = ColorConverter.FromHSB(new HSBA()
                {
                    Alpha = control.SelectedColor.A,
                    Hue = control.Hue,
                    Saturation = control.Saturation,
                    Brightness = control.Brightness,
                });
                control.lockColorSet = false;

                control.SetControlsToColor();
            }
        }

        /// <summary>
        /// Brightness is 255 at the table's top edge and 0 at its bottom edge.
        /// </summary>
        public double Brightness
        {
            get { return (double)GetValue(BrightnessProperty); }
            set { SetValue(BrightnessProperty, value); }
        }
        public static readonly DependencyProperty BrightnessProperty =
            DependencyProperty.Register("Brightness",
            typeof(double), typeof(ColorPickerControl),
            new UIPropertyMetadata(0d, OnBrightnessChanged));
        /// <summary>
        /// Follows the same sequence as OnHueChanged. The redraw moves the indicator vertically.
        /// </summary>
        private static void OnBrightnessChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            ColorPickerControl control = target as ColorPickerControl;

            if (control != null)
            {
                control.lockColorSet = true;
                control.SelectedColor = ColorConverter.FromHSB(new HSBA()
                {
                    Alpha = control.SelectedColor.A,
                    Hue = control.Hue,
                    Saturation = control.Saturation,
                    Brightness = control.Brightness,
                });
                control.lockColorSet = false;

                control.SetControlsToColor();
            }
        }

        /// <summary>
        /// This can run again whenever a template is applied. Each time, the parts are fetched anew
        /// and handlers are attached to whatever parts this template provides.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            ColorIndicator = GetTemplateChild(COLORINDICATORNAME) as FrameworkElement;
            ColorTablePanel = GetTemplateChild(COLORTABLEPANELNAME) as Panel;
            ColorSlider = GetTemplateChild(COLORSLIDERNAME) as Slider;
            RedControl = GetTemplateChild(REDCONTROLNAME) as NumericValueTextBox;
            GreenControl = GetTemplateChild(GREENCONTROLNAME) as NumericValueTextBox;
            BlueControl = GetTemplateChild(BLUECONTROLNAME) as NumericValueTextBox;
            AlphaControl = GetTemplateChild(ALPHACONTROLNAME) as NumericValueTextBox;
            PickColorToggleButton = GetTemplateChild(PICKCOLORBUTTONNAME) as ToggleButton;

            if (ColorTablePanel != null)
            {
                ColorTablePanel.MouseMove += new MouseEventHandler(ColorTablePanel_MouseMove);
                ColorTablePanel.MouseLeftButtonDown += new MouseButtonEventHandler(ColorTablePanel_MouseLeftButtonDown);
            }

            if (ColorIndicator != null)
            {
                // An existing TransformGroup is kept along with its children. Any other transform,
                // including the default identity, is replaced by a fresh group, so a non-group
                // transform set on the indicator is dropped.
                TransformGroup group = ColorIndicator.RenderTransform as TransformGroup;
                if (group == null)
                    group = new TransformGroup();
                
                TranslateTransform translateTransform = null;
                // The loop stops at the first TranslateTransform, so an existing one is reused
                // rather than a second one being added.
                for (int i = 0; i < group.Children.Count && translateTransform == null; i++)
                    if(group.Children[i] is TranslateTransform)
                        translateTransform = group.Children[i] as TranslateTransform;
                
                if (translateTransform == null)
                {
                    translateTransform = new TranslateTransform();
                    group.Children.Add(translateTransform);
                }

                if (ColorIndicator.RenderTransform != group)
                    ColorIndicator.RenderTransform = group;

                // SetControlsToColor moves the indicator through this transform.
                ColorIndicatorTranslateTransform = translateTransform;
            }

             if (ColorSlider != null)
             {
                 ColorSlider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(ColorSlider_ValueChanged);
                 ColorSlider.MouseLeftButtonDown += new MouseButtonEventHandler(ColorSlider_MouseLeftButtonDown);
                 ColorSlider.MouseLeftButtonUp += new MouseButtonEventHandler(ColorSlider_MouseLeftButtonUp);
             }

            if (PickColorToggleButton != null)
            {
                PickColorToggleButton.Checked += new RoutedEventHandler(PickColorToggleButton_Checked);
                PickColorToggleButton.Unchecked += new RoutedEventHandler(PickColorToggleButton_Unchecked);
            }
            
            // The slider needs its 0–255 range before SetControlsToColor writes Hue into it. The
            // numeric boxes get their handlers only after this initial sync.
            CreateSliderBackground();
            SetControlsToColor();

            if (RedControl != null)
            {
                RedControl.ValueChanged += new RoutedEventHandler(RedControl_ValueChanged);
                // The value is assigned after subscribing. Any ValueChanged this raises finds the
                // byte already equal to SelectedColor's, so the color is not changed.
                RedControl.Value = SelectedColor.R;
            }
            if (GreenControl != null)
            {
                GreenControl.ValueChanged += new RoutedEventHandler(GreenControl_ValueChanged);
                GreenControl.Value = SelectedColor.G;
            }
            if (BlueControl != null)
            {
                BlueControl.ValueChanged += new RoutedEventHandler(BlueControl_ValueChanged);
                BlueControl.Value = SelectedColor.B;
            }
            if (AlphaControl != null)
            {
                AlphaControl.ValueChanged += new RoutedEventHandler(AlphaControl_ValueChanged);
                AlphaControl.Value = SelectedColor.A;
            }
        }

        /// <summary>
        /// Performs the same mapping as the button-down handler, so Hue ends at the point where the
        /// button is released. Example: X = 50 on a slider 200 wide gives a ratio of 0.25, so Hue =
        /// 63.75. For a vertical slider the raw Y from the top is used.
        /// </summary>
        void ColorSlider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Point p = e.GetPosition(ColorSlider);

            double ratio = 0d;
            if (ColorSlider.Orientation == Orientation.Horizontal)
                ratio = p.X / ColorSlider.ActualWidth;
            else
                ratio = p.Y / ColorSlider.ActualHeight;

            Hue = 255d * ratio;

            // Focus is handed back to the slider after the mouse event finishes, so keyboard
            // arrows keep moving the hue.
            KeepFocus(ColorSlider);
        }

        void ColorSlider_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Sets Hue as soon as the button is pressed, before any drag, using the pointer's
            // share of the slider's length.
            Point p = e.GetPosition(ColorSlider);

            double ratio = 0d;
            if (ColorSlider.Orientation == Orientation.Horizontal)
                ratio = p.X / ColorSlider.ActualWidth;
            else
                ratio = p.Y / ColorSlider.ActualHeight;

            Hue = 255d * ratio;

            KeepFocus(ColorSlider);
        }

        /// <summary>
        /// BeginInvoke queues the Focus call instead of running it now. Any focus change made while
        /// the current mouse event is still being handled happens first, and this call has the
        /// final say.
        /// </summary>
        private void KeepFocus(FrameworkElement targetElement)
        {
            this.Dispatcher.BeginInvoke(new System.Action(() => targetElement.Focus()), null);
        }

        /// <summary>
        /// Only the alpha byte changes, and R, G and B are copied from the current color. The
        /// inequality guard stops a loop when OnSelectedColorChanged writes the same value back
        /// into this box.
        /// </summary>
        void AlphaControl_ValueChanged(object sender, RoutedEventArgs e)
        {
            if (SelectedColor.A != AlphaControl.Value)
                SelectedColor = Color.FromArgb(
                    (byte)AlphaControl.Value,
                    SelectedColor.R,
                    SelectedColor.G,
                    SelectedColor.B);
        }

        /// <summary>
        /// Replaces only the blue byte. The guard skips the change when the box already matches the
        /// color.
        /// </summary>
        void BlueControl_ValueChanged(object sender, RoutedEventArgs e)
        {
            if (SelectedColor.B != BlueControl.Value)
                SelectedColor = Color.FromArgb(
                    SelectedColor.A,
                    SelectedColor.R,
                    SelectedColor.G,
                    (byte)BlueControl.Value);
        }

        /// <summary>
        /// Replaces only the green byte. The guard skips the change when the box already matches
        /// the color.
        /// </summary>
        void GreenControl_ValueChanged(object sender, RoutedEventArgs e)
        {
            if (SelectedColor.G != GreenControl.Value)
                SelectedColor = Color.FromArgb(
                    SelectedColor.A,
                    SelectedColor.R,
                    (byte)GreenControl.Value,
                    SelectedColor.B);
        }

        /// <summary>
        /// Replaces only the red byte. The guard skips the change when the box already matches the
        /// color.
        /// </summary>
        void RedControl_ValueChanged(object sender, RoutedEventArgs e)
        {
            if (SelectedColor.R != RedControl.Value)
                SelectedColor = Color.FromArgb(
                    SelectedColor.A,
                    (byte)RedControl.Value,
                    SelectedColor.G,
                    SelectedColor.B);
        }

        #region ColorPickerButton

        /// <summary>
        /// This is the element being sampled, chosen when the toggle is checked. It keeps its value
        /// after unchecking, so Unchecked can detach from the same element.
        /// </summary>
        private FrameworkElement colorPickerTarget;

        /// <summary>
        /// Removing a handler with a new delegate works because delegates compare equal by target
        /// and method. Removing one that is no longer attached does nothing, so this is harmless
        /// after the mouse-down handler has already detached them.
        /// </summary>
        private void PickColorToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            if (colorPickerTarget != null)
            {
                colorPickerTarget.MouseMove -= new MouseEventHandler(colorPickerTarget_MouseMove);
                colorPickerTarget.PreviewMouseLeftButtonDown -= new MouseButtonEventHandler(colorPickerTarget_MouseLeftButtonDown);
            }
        }

        private void PickColorToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            // The target is resolved again on every check, so a ColorPickerTarget set or changed
            // after a previous pick is used.
            colorPickerTarget = GetColorPickerTarget();
            if (colorPickerTarget != null)
            {
                colorPickerTarget.MouseMove += new MouseEventHandler(colorPickerTarget_MouseMove);
                colorPickerTarget.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(colorPickerTarget_MouseLeftButtonDown);
            }
        }

        /// <summary>
        /// Returns ColorPickerTarget when it is set. Otherwise it walks up the visual parents until
        /// it reaches a Window. If none is found, the walk runs until GetParent returns null, and
        /// null is returned.
        /// </summary>
        private FrameworkElement GetColorPickerTarget()
        {
            FrameworkElement element = null;
            if (ColorPickerTarget != null)
            {
                element = ColorPickerTarget;
            }
            else
            {
                DependencyObject root = this;
                while ((root = VisualTreeHelper.GetParent(root)) != null)
                {
                    if (root is Window)
                        break;
                    // Popup content sits in its own visual tree, whose top has no visual parent.
                    // Jumping to the Popup, the logical parent, lets the walk carry on up through
                    // the tree the Popup is placed in, so a picker inside a Popup can still reach
                    // its Window.
                    if (LogicalTreeHelper.GetParent(root) is System.Windows.Controls.Primitives.Popup)
                        root = LogicalTreeHelper.GetParent(root);
                }
                // Here root is either the Window found or null.
                element = root as FrameworkElement;
            }
            return element;
        }

         private void colorPickerTarget_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Handling the preview event stops the click from reaching the target's children, so
            // the pick click does not also trigger whatever lies under the cursor.
            e.Handled = true;
            // Unchecking raises Unchecked, which detaches the same two handlers. The explicit
            // removal below repeats that.
            PickColorToggleButton.IsChecked = false;
            colorPickerTarget.MouseMove -= new MouseEventHandler(colorPickerTarget_MouseMove);
            colorPickerTarget.PreviewMouseLeftButtonDown -= new MouseButtonEventHandler(colorPickerTarget_MouseLeftButtonDown);
            // SelectedColor already holds the pixel taken by the last mouse move, so ColorPicked
            // only confirms the choice.
            this.RaiseEvent(new RoutedEventArgs(ColorPickedEvent));
        }

         /// <summary>
         /// ColorPicked bubbles and fires once per completed screen pick, after sampling has
         /// stopped.
         /// </summary>
         public static readonly RoutedEvent ColorPickedEvent = EventManager.RegisterRoutedEvent(
            "ColorPicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ColorPickerControl));
        public event RoutedEventHandler ColorPicked
        {
            add { AddHandler(ColorPickedEvent, value); }
            remove { RemoveHandler(ColorPickedEvent, value); }
        }

        private void colorPickerTarget_MouseMove(object sender, MouseEventArgs e)
        {
            // The pointer position is converted to screen coordinates, because CopyFromScreen
            // reads screen pixels rather than element units.
            Point p = e.GetPosition(colorPickerTarget);
            p = colorPickerTarget.PointToScreen(p);

            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(1, 1);
            System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap);
            // The point is rounded to whole pixels, for example (10.6, 20.2) becomes (11, 20), and
            // exactly one pixel is copied into the 1×1 bitmap.
            graphics.CopyFromScreen(new System.Drawing.Point((int)Math.Round(p.X), (int)Math.Round(p.Y)), new System.Drawing.Point(0, 0), new System.Drawing.Size(1, 1), System.Drawing.CopyPixelOperation.SourceCopy);
            System.Drawing.Color color = bitmap.GetPixel(0, 0);
            // The bitmap and graphics are made and disposed on every mouse move, so nothing is
            // kept between samples.
            graphics.Dispose();
            bitmap.Dispose();

            // Setting the color on every move gives a live preview and updates HSB and the numeric
            // boxes through OnSelectedColorChanged.
            SelectedColor = Color.FromArgb(
                color.A,
                color.R,
                color.G,
                color.B);
        }

        /// <summary>
        /// This is an optional element whose mouse events drive screen sampling. When it is null,
        /// the picker's enclosing Window is used.
        /// </summary>
        public FrameworkElement ColorPickerTarget
        {
            get { return (FrameworkElement)GetValue(ColorPickerTargetProperty); }
            set { SetValue(ColorPickerTargetProperty, value); }
        }
        public static readonly DependencyProperty ColorPickerTargetProperty =
            DependencyProperty.Register("ColorPickerTarget",
            typeof(FrameworkElement), typeof(ColorPickerControl),
            new UIPropertyMetadata(null));

        #endregion

        #region ColorTableControl

        /// <summary>
        /// A vertical slider is inverted, so slider value 200 becomes Hue 55. The float cast
        /// narrows the value before it is stored as a double.
        /// </summary>
        private void ColorSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (ColorSlider.Orientation == Orientation.Vertical)
                Hue = (float)(255d - ColorSlider.Value);
            else
                Hue = (float)(ColorSlider.Value);
        }

        private void ColorTablePanel_MouseMove(object sender, MouseEventArgs e)
        {
            // Dragging only updates while the left button is held, so moving across the table
            // without pressing does nothing.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point p = e.GetPosition(ColorTablePanel);
                // Clamping necessary, otherwise hue looks corrupted.
                Saturation = Math.Max(0, Math.Min(255d, p.X / ColorTablePanel.ActualWidth * 255d));
                // Y is inverted so the top row is the brightest. Example: y = 150 in a table 200
                // high gives 255 − 191.25 = 63.75.
                Brightness = Math.Max(0, Math.Min(255d, 255d - p.Y / ColorTablePanel.ActualHeight * 255d));

                KeepFocus(this);
            }
        }

        private void ColorTablePanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A single click picks a point without dragging. X = 50 on a table 200 wide gives
            // Saturation 63.75.
            Point p = e.GetPosition(ColorTablePanel);
            // Clamping necessary, otherwise hue looks corrupted.
            Saturation = Math.Max(0, Math.Min(255d, p.X / ColorTablePanel.ActualWidth * 255d));
            Brightness = Math.Max(0, Math.Min(255d, 255d - p.Y / ColorTablePanel.ActualHeight * 255d));

            KeepFocus(this);
        }

        /// <summary>
        /// Sets the slider's range to 0–255 to match the Hue scale. The background is a rainbow of
        /// seven stops spaced one sixth apart: red, yellow, green, cyan, blue, magenta, and red
        /// again, so both ends show the same hue. Each sixth covers 42.5 Hue units, so Hue 127.5
        /// sits on cyan.
        /// </summary>
        private void CreateSliderBackground()
        {
            if (ColorSlider != null)
            {
                ColorSlider.Minimum = 0;
                ColorSlider.Maximum = 255d;

                double step = 1.0 / 6;
                LinearGradientBrush rainbowBrush = new LinearGradientBrush();
                rainbowBrush.GradientStops.Add(new GradientStop(Color.FromRgb(255, 0, 0), 0 * step));
                rainbowBrush.GradientStops.Add(new GradientStop(Color.FromRgb(255, 255, 0), 1 * step));
                rainbowBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0, 255, 0), 2 * step));
                rainbowBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0, 255, 255), 3 * step));
                rainbowBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0, 0, 255), 4 * step));
                rainbowBrush.GradientStops.Add(new GradientStop(Color.FromRgb(255, 0, 255), 5 * step));
                rainbowBrush.GradientStops.Add(new GradientStop(Color.FromRgb(255, 0, 0), 1));

                // The gradient runs along the slider's length, left to right or top to bottom,
                // following its orientation.
                if (ColorSlider.Orientation == Orientation.Horizontal)
                {
                    rainbowBrush.StartPoint = new Point(0, 0.5);
                    rainbowBrush.EndPoint = new Point(1, 0.5);
                }
                else
                {
                    rainbowBrush.StartPoint = new Point(0.5, 0);
                    rainbowBrush.EndPoint = new Point(0.5, 1);
                }
                ColorSlider.Background = rainbowBrush;
            }
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            // After each arrange pass the controls are re-synced, because the indicator position
            // uses ActualWidth and ActualHeight. These can still be zero when OnApplyTemplate
            // first calls SetControlsToColor.
            Size size = base.ArrangeOverride(arrangeBounds);

            if (ColorRectangle != null)
            {
                DependencyObject wrappingGrid = VisualTreeHelper.GetParent(ColorRectangle);
                if (wrappingGrid is FrameworkElement)
                {
                    ColorRectangle.Width = ((FrameworkElement)wrappingGrid).Width;
                    ColorRectangle.Height = ((FrameworkElement)wrappingGrid).Height;
                }
            }

            SetControlsToColor();

            return size;
        }

        /// <summary>
        /// Pushes Hue, Saturation and Brightness out to the visuals: the slider position, a freshly
        /// built table background for the current hue, and the indicator offset. It runs after
        /// every HSB change and every arrange pass.
        /// </summary>
        private void SetControlsToColor()
        {
            if (ColorSlider != null)
            {
                // The vertical inversion mirrors ColorSlider_ValueChanged, so Hue written here and
                // read back there gives the same value.
                if (ColorSlider.Orientation == Orientation.Vertical)
                    ColorSlider.Value = 255d - Hue;
                else
                    ColorSlider.Value = Hue;
            }

            if (ColorTablePanel != null)
            {
                // target for the hue/saturation gradient
                RectangleGeometry hueRectangleGeometry = new RectangleGeometry(new Rect(new Size(255d, 255d)));
                RectangleGeometry saturationRectangleGeometry = new RectangleGeometry(new Rect(new Size(255d, 255d)));

                // The bottom layer is a solid black square. The saturation layer drawn above it
                // fades out toward the bottom, so black shows through more the lower the point.
                GeometryDrawing hueGeometryDrawing = new GeometryDrawing();
                hueGeometryDrawing.Geometry = hueRectangleGeometry;
                DrawingGroup drawingGroup = new DrawingGroup();
                drawingGroup.Children.Add(hueGeometryDrawing);
                hueGeometryDrawing.Brush = new SolidColorBrush(Colors.Black);

                // Left to right, this runs from the hue at zero saturation to the fully saturated
                // hue, both at full brightness. This matches Saturation 0 at the left edge and 255
                // at the right.
                LinearGradientBrush saturationGradient = new LinearGradientBrush();
                saturationGradient.StartPoint = new Point(0.0, 0.5);
                saturationGradient.EndPoint = new Point(1.0, 0.5);
                saturationGradient.GradientStops.Add(new GradientStop(ColorConverter.FromHSB(new HSBA()
                {
                    Alpha = 255d,
                    Brightness = 255d,
                    Saturation = 0,
                    Hue = Hue
                }), 0.0));
                saturationGradient.GradientStops.Add(new GradientStop(ColorConverter.FromHSB(new HSBA()
                {
                    Alpha = 255d,
                    Brightness = 255d,
                    Saturation = 255d,
                    Hue = Hue
                }), 1.0));

                GeometryDrawing saturationGeometryDrawing = new GeometryDrawing(saturationGradient, null, saturationRectangleGeometry);
                // The opacity mask fades the saturation layer from opaque at the top to
                // transparent at the bottom, which matches Brightness 255 at the top and 0 at the
                // bottom.
                LinearGradientBrush verticalGradient = new LinearGradientBrush();
                verticalGradient.StartPoint = new Point(0.5f, 0.0f);
                verticalGradient.EndPoint = new Point(0.5f, 1.0f);
                verticalGradient.GradientStops.Add(new GradientStop(Colors.White, 0.0));
                verticalGradient.GradientStops.Add(new GradientStop(Colors.Transparent, 1.0));
                DrawingGroup saturationDrawingGroup = new DrawingGroup();
                saturationDrawingGroup.Children.Add(saturationGeometryDrawing);
                saturationDrawingGroup.OpacityMask = verticalGradient;
                drawingGroup.Children.Add(saturationDrawingGroup);
                // Both squares are 255 by 255 in drawing units, and Stretch.Fill scales them to
                // the panel's actual size whatever its aspect ratio.
                DrawingBrush drawingBrush = new DrawingBrush(drawingGroup);
                drawingBrush.Stretch = Stretch.Fill;
                ColorTablePanel.Background = drawingBrush;
            }

            if (ColorTablePanel != null && ColorIndicatorTranslateTransform != null)
            {
                // Maps the 0–255 values to pixels. Example: a table 300 wide with Saturation 85
                // puts the indicator at X = 100. A table 300 high with Brightness 170 puts it at Y
                // = 300/255 × 85 = 100.
                double coloredSpacePosX = ColorTablePanel.ActualWidth / 255d * Saturation;
                double coloredSpacePosY = ColorTablePanel.ActualHeight / 255d * (255d - Brightness);
                ColorIndicatorTranslateTransform.X = coloredSpacePosX;
                ColorIndicatorTranslateTransform.Y = coloredSpacePosY;
            }
        }

        #endregion

        #endregion

        #region Member Variables

        /// <summary>
        /// This is the TranslateTransform found or added in the indicator's TransformGroup by
        /// OnApplyTemplate. It is null when the template has no indicator part.
        /// </summary>
        private TranslateTransform ColorIndicatorTranslateTransform;
        private Rectangle ColorRectangle;

        #endregion
    }
}
