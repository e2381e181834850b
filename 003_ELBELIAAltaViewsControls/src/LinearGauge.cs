/*
 * Draws a gauge that places a value label and a tick along its height, using bottom margins in
 * proportion to where Value falls between Minimum and Maximum; it also shows the value, maximum
 * and minimum as text. Changes to Value, Minimum or Maximum, initialization, and both size-change
 * notifications all lead into Invalidate. Invalidate rebuilds the texts and positions from the
 * current rendered sizes, so it runs again once layout supplies real sizes. Text comes from a
 * pluggable converter whose default prints numbers in the invariant culture. UpdateSize then
 * shifts the gauge sideways when its column is narrower than the gauge's minimum width.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Border = System.Windows.Controls.Border;
using UserControl = System.Windows.Controls.UserControl;

namespace ELBELIA.Alta.Views.Controls
{
    public partial class LinearGauge : IWinView
    {
        public static readonly DependencyProperty BarBorderBrushProperty = DependencyProperty.Register(
            "BarBorderBrush", typeof(Brush), typeof(LinearGauge), new PropertyMetadata(Brushes.Black));

        public Brush BarBorderBrush
        {
            get => (Brush)GetValue(BarBorderBrushProperty);
            set => SetValue(BarBorderBrushProperty, value);
        }

        public static readonly DependencyProperty BarBackgroundProperty = DependencyProperty.Register(
            "BarBackground", typeof(Brush), typeof(LinearGauge),
            new PropertyMetadata(new SolidColorBrush((Color) ColorConverter.ConvertFromString("#E6E6E6"))));

        public Brush BarBackground
        {
            get => (Brush)GetValue(BarBackgroundProperty);
            set => SetValue(BarBackgroundProperty, value);
        }

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(double), typeof(LinearGauge), new PropertyMetadata(0.0, PropertyChangedCallback));

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        /// <summary>
        /// The default converter instance in the metadata is shared by every gauge that does not
        /// set its own; it holds no state.
        /// </summary>
        public static readonly DependencyProperty DisplayValueConverterProperty = DependencyProperty.Register(
            "DisplayValueConverter", typeof(ILinearGaugeDisplayConverter), typeof(LinearGauge),
            new PropertyMetadata(new LinearGaugeDisplayConverter()));

        public ILinearGaugeDisplayConverter DisplayValueConverter
        {
            get => (ILinearGaugeDisplayConverter)GetValue(DisplayValueConverterProperty);
            set => SetValue(DisplayValueConverterProperty, value);
        }

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(double), typeof(LinearGauge), new PropertyMetadata(0.0, PropertyChangedCallback));

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            "Maximum", typeof(double), typeof(LinearGauge), new PropertyMetadata(100.0, PropertyChangedCallback));

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public static readonly DependencyProperty TextBrushProperty = DependencyProperty.Register(
            "TextBrush", typeof(Brush), typeof(LinearGauge), new PropertyMetadata(Brushes.Black));

        public Brush TextBrush
        {
            get => (Brush)GetValue(TextBrushProperty);
            set => SetValue(TextBrushProperty, value);
        }

        public LinearGauge()
        {
            InitializeComponent();

            // Layout sizes are zero before the first layout pass, so placement is redone whenever
            // the control is resized.
            SizeChanged += WhenGaugeSizeChanges;
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            Invalidate();
        }

        private void WhenGaugeSizeChanges(object sender, SizeChangedEventArgs e)
        {
            Invalidate();
        }

        /// <summary>
        /// When column 1 is narrower than the gauge's MinWidth, a negative left margin pulls the
        /// gauge left by the shortfall and the tick is hidden. For example, MinWidth 30 and a
        /// column 20 wide give a left margin of -10. Otherwise the tick is shown again and any
        /// earlier shift is cleared.
        /// </summary>
        private void UpdateSize()
        {
            if (RootGrid.ColumnDefinitions[1].ActualWidth < Gauge.MinWidth)
            {
                var shiftAmount = -(Gauge.MinWidth - RootGrid.ColumnDefinitions[1].ActualWidth);
                Gauge.Margin = new Thickness(shiftAmount, 0, 0, 0);
                LabelTick.Visibility = Visibility.Collapsed;
            }
            else
            {
                LabelTick.Visibility = Visibility.Visible;

                if (Gauge.Margin.Left != 0)
                {
                    Gauge.Margin = new Thickness(0);
                }
            }
        }

        /// <summary>
        /// Value, Minimum and Maximum share this callback, so a change to any of them relabels and
        /// repositions the gauge.
        /// </summary>
        private static void PropertyChangedCallback(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs e)
        {
            var gauge = (LinearGauge) dependencyObject;

            gauge.Invalidate();
        }

        #region Overrides of FrameworkElement

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            Invalidate();
        }

        #endregion

        private void Invalidate()
        {
            // If the converter is explicitly set to null, a new default converter is used instead
            // of failing.
            var displayConverter = DisplayValueConverter ??
                                   new LinearGaugeDisplayConverter();

            LabelTextBlock.Text = displayConverter.Convert(this, Value);

            // Positions change only when Maximum exceeds Minimum. Otherwise the label keeps its
            // last margins while the texts still update.
            if (Maximum - Minimum > 0)
            {
                double ratio = (Value - Minimum) / (Maximum - Minimum);
                // A Value below Minimum gives a negative ratio, which is clamped to 0.
                if (ratio < 0) ratio = 0;

                // The usable length is the gauge's rendered height minus its top and bottom
                // margins. Before layout this is 0, which leads to the reset branch below.
                double totalLength = Gauge.ActualHeight - Gauge.Margin.Top - Gauge.Margin.Bottom;

                var actualLength = totalLength * ratio;
                if (actualLength > 0)
                {
                    // topMargin is how far the label's bottom edge sits below the value point,
                    // chosen so the label stays centred on that point but inside the track. With
                    // totalLength 200 and a label 20 high: actualLength 50 gives 10, so the label
                    // spans 40 to 60; actualLength 200 gives 10 + 10 = 20, so its top stops at
                    // 200; actualLength 5 gives 5, so the label rests at 0.
                    double topMargin;
                    if (actualLength + LabelBorder.ActualHeight / 2 > totalLength)
                    {
                        topMargin = Math.Max(0,
                                        actualLength + LabelBorder.ActualHeight / 2 - totalLength) +
                                    LabelBorder.ActualHeight / 2;
                    }
                    else if (actualLength < LabelBorder.ActualHeight / 2)
                    {
                        topMargin = actualLength;
                    }
                    else
                    {
                        topMargin = LabelBorder.ActualHeight / 2;
                    }


                    // Bottom margins are measured from the bottom of the track, so the tick sits
                    // exactly at actualLength while the label is lowered by topMargin. The
                    // negative top margin follows FontSize but is never smaller than 10.
                    LabelBorder.Margin = new Thickness(0, -Math.Max(FontSize, 10), 4 , actualLength - topMargin);
                    LabelTick.Margin = new Thickness(0, -Math.Max(FontSize, 10), 4, actualLength );
                }
                else
                {
                    // A Value at or below Minimum, or a track of zero length, puts both the label
                    // and the tick back at the bottom.
                    LabelTick.Margin = LabelBorder.Margin = new Thickness(0);
                }


            }


            MaxDisplay.Text = displayConverter.Convert(this, Maximum);
            MinDisplay.Text = displayConverter.Convert(this, Minimum);

            // The limit labels use 60 percent of the control's font size, for example 12 when
            // FontSize is 20.
            MaxDisplay.FontSize = MinDisplay.FontSize = FontSize * 0.6;

            UpdateSize();
        }

        public interface ILinearGaugeDisplayConverter
        {
            /// <summary>
            /// Invalidate passes the gauge itself as sender for every text it converts.
            /// </summary>
            string Convert(IWinView sender, double value);
        }

        public class LinearGaugeDisplayConverter : ILinearGaugeDisplayConverter
        {
            public string Convert(IWinView sender, double value)
            {
                // The invariant culture keeps the decimal point fixed, so 12.5 prints as 12.5 even
                // where the local separator is a comma.
                return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }
}
