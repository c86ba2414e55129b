using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace SnapSwitch.Controls
{
    /// <summary>
    /// An extension to TextBlock allowing for automatic sizing of a TextBlock's text to fit inside an available space.
    /// </summary>
    public class AutoFitTextBlock : ContentControl
    {
        /// <summary>
        /// The TextProperty.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(AutoFitTextBlock), new PropertyMetadata(string.Empty, (d, e) => { (d as AutoFitTextBlock).OnTextChanged(e); }));

        /// <summary>
        /// The TextWrappingProperty.
        /// </summary>
        public static readonly DependencyProperty TextWrappingProperty =
            DependencyProperty.Register("TextWrapping", typeof(TextWrapping), typeof(AutoFitTextBlock), new PropertyMetadata(TextWrapping.Wrap, (d, e) => { (d as AutoFitTextBlock).OnTextWrappingChanged(e); }));

        /// <summary>
        /// The AutoFitMethodProperty.
        /// </summary>
        public static readonly DependencyProperty AutoFitMethodProperty =
            DependencyProperty.Register("AutoFitMethod", typeof(AutoFitMethod), typeof(AutoFitTextBlock), new PropertyMetadata(AutoFitMethod.None, (d, e) => { (d as AutoFitTextBlock).OnAutoFitParametersChanged(e); }));

        /// <summary>
        /// The MinFontSizeProperty.
        /// </summary>
        public static readonly DependencyProperty MinFontSizeProperty =
            DependencyProperty.Register("MinFontSize", typeof(double), typeof(AutoFitTextBlock), new PropertyMetadata(12.0, (d, e) => { (d as AutoFitTextBlock).OnAutoFitParametersChanged(e); }));

        /// <summary>
        /// The MaxFontSizeProperty.
        /// </summary>
        public static readonly DependencyProperty MaxFontSizeProperty =
            DependencyProperty.Register("MaxFontSize", typeof(double), typeof(AutoFitTextBlock), new PropertyMetadata(120.0, (d, e) => { (d as AutoFitTextBlock).OnAutoFitParametersChanged(e); }));

        /// <summary>
        /// The inner TextBlock is rebuilt on every measure pass from Text and the fit settings.
        /// </summary>
        private TextBlock textBlock;

        /// <summary>
        /// Initializes a new Instance of the AutoFitTextBlock class.
        /// </summary>
        public AutoFitTextBlock()
        {
            // The wrapping default never raises the change callback, so it is copied here.
            textBlock = new TextBlock { TextWrapping = this.TextWrapping };
            // Left alignment keeps shortened or scaled text anchored to the start.
            HorizontalContentAlignment = HorizontalAlignment.Left;
            Content = textBlock;
        }

        /// <summary>
        /// Gets or sets the Text.
        /// </summary>
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Gets or sets the TextWrapping.
        /// </summary>
        public TextWrapping TextWrapping
        {
            get { return (TextWrapping)GetValue(TextWrappingProperty); }
            set { SetValue(TextWrappingProperty, value); }
        }

        /// <summary>
        /// Gets or sets the AutoFitMethod.
        /// </summary>
        public AutoFitMethod AutoFitMethod
        {
            get { return (AutoFitMethod)GetValue(AutoFitMethodProperty); }
            set { SetValue(AutoFitMethodProperty, value); }
        }

        /// <summary>
        /// Gets or sets the MinFontSize.
        /// </summary>
        public double MinFontSize
        {
            get { return (double)GetValue(MinFontSizeProperty); }
            set { SetValue(MinFontSizeProperty, value); }
        }

        /// <summary>
        /// Gets or sets the MaxFontSize.
        /// </summary>
        public double MaxFontSize
        {
            get { return (double)GetValue(MaxFontSizeProperty); }
            set { SetValue(MaxFontSizeProperty, value); }
        }

        /// <summary>
        /// Raised when the TextProperty changes.
        /// </summary>
        /// <param name="e">Args associated with the args.</param>
        protected virtual void OnTextChanged(DependencyPropertyChangedEventArgs e)
        {
            InvalidateMeasure();
        }

        /// <summary>
        /// Raised when the TextWrapping changes.
        /// </summary>
        /// <param name="e">Args associated with the args.</param>
        protected virtual void OnTextWrappingChanged(DependencyPropertyChangedEventArgs e)
        {
            // Wrapping changes how much text fits, so the wrapping is copied to the inner block
            // and a new measure is requested.
            textBlock.TextWrapping = (TextWrapping)e.NewValue;
            InvalidateMeasure();
        }

        /// <summary>
        /// Raised when the AutoFit parameters change.
        /// </summary>
        /// <param name="e">Args associated with the change.</param>
        protected virtual void OnAutoFitParametersChanged(DependencyPropertyChangedEventArgs e)
        {
            // Each fit setting only affects measuring, so an invalidated measure is enough to
            // apply it.
            InvalidateMeasure();
        }

        /// <summary>
        /// Determines the restrictions based on input size, fits the text to the restrictions and
        /// defines the desired size for output.
        /// </summary>
        /// <param name="availableSize">The restrictions available for positioning the control.</param>
        /// <returns>The desired size for the control.</returns>
        protected override Size MeasureOverride(Size availableSize)
        {
            // In the designer the measuring helper is skipped and the midpoint size is used, e.g.
            // (12 + 120) / 2 = 66 with the defaults.
            if (DesignerProperties.IsInDesignTool)
            {
                // Lets the control render in design mode without crashing.
                textBlock.Text = this.Text;
                textBlock.FontSize = (this.MinFontSize + this.MaxFontSize) / 2;
            }
            else
            {
                // Empty or null text, such as a binding whose source is not loaded yet, skips fitting.
                if (string.IsNullOrEmpty(this.Text))
                {
                    textBlock.Text = string.Empty;
                }
                else if (this.AutoFitMethod == AutoFitMethod.CharacterEllipsis)
                {
                    // The final argument picks where to cut: false cuts at characters, true at
                    // whole words.
                    textBlock.Text = TextMeasurer.FitTextWithEllipsis(availableSize, this.Text, this.TextWrapping, this.FontSize, false);
                }
                else if (this.AutoFitMethod == AutoFitMethod.WordEllipsis)
                {
                    textBlock.Text = TextMeasurer.FitTextWithEllipsis(availableSize, this.Text, this.TextWrapping, this.FontSize, true);
                }
                else
                {
                    textBlock.Text = this.Text;
                    // The None method shows the text as is, keeping the last font size set.
                    if (this.AutoFitMethod == AutoFitMethod.FontScale)
                    {
                        // Only FontScale changes the font size; the ellipsis modes keep the
                        // control's FontSize.
                        textBlock.FontSize = TextMeasurer.FitTextWithFontSize(availableSize, this.Text, this.TextWrapping, this.MinFontSize, this.MaxFontSize);
                    }
                }
            }
            // The base measure runs after the inner block is updated so the desired size reflects
            // the fitted text.
            return base.MeasureOverride(availableSize);
        }
    }
}
