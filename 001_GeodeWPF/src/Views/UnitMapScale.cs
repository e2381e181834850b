/*
 * Draws a map scale bar whose label is in imperial units (feet or miles) or metric units (meters
 * or kilometers), as chosen by the UnitSystem dependency property. The constructor uses reflection
 * to find the base MapScale's private instance fields whose names contain "size" and "length". The
 * Size and Length properties read those fields on each render, so both values come from the base
 * class's own layout work. OnRender then picks a unit, formats the label and draws the bar within
 * that size.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using LorroMex.Core.Units;
using LorroMex.Units;
using UnitSystem = LorroMex.Core.Units.UnitSystem;

namespace Geode.WPF.Views {
    public class UnitMapScale : MapControl.MapScale {
        private readonly FieldInfo _sizeField;
        private readonly FieldInfo _lenghField;
        public UnitMapScale() {
            // Each matching field overwrites the last one found for its name fragment, and the
            // loop stops once both are found; if a fragment never matches, that field stays null.
            foreach (var field in typeof (MapControl.MapScale).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)) {
                if (field.Name.Contains("size")) {
                    _sizeField = field;
                }
                if (field.Name.Contains("length")) {
                    _lenghField = field;
                }
                if (_sizeField != null && _lenghField != null) {
                    break;
                }
            }
        }

        /// <summary>
        /// Defaults to Imperial, so a scale with no value set shows feet or miles.
        /// </summary>
        public new static readonly DependencyProperty UnitSystemProperty =
            DependencyProperty.Register("UnitSystem", typeof (UnitSystem),
                typeof (UnitMapScale), new PropertyMetadata(UnitSystem.Imperial));

        public new UnitSystem UnitSystem {
            get { return (UnitSystem) GetValue(UnitSystemProperty); }
            set { SetValue(UnitSystemProperty, value); }
        }

        protected new Size Size {get { return (Size) _sizeField.GetValue(this); }}

        protected double Length { get { return (double) _lenghField.GetValue(this); } }

        protected override void OnRender(DrawingContext drawingContext) {
            var size = Size;
            var length = Length;
            if (ParentMap == null) {
                return;
            }
            // Tick x positions are inset by padding plus half the stroke so the whole pen width
            // stays inside the control, and the ticks run from half height down to the inset
            // bottom.
            var x1 = Padding.Left + StrokeThickness / 2;
            var x2 = size.Width - Padding.Right - StrokeThickness / 2;
            var y1 = size.Height / 2;
            var y2 = size.Height - Padding.Bottom - StrokeThickness / 2;

            FormattedText text;
            switch (UnitSystem) {
                case UnitSystem.Imperial:
                    // Length is in meters: below 1000 it is shown in feet, otherwise in miles, so
                    // 500 becomes "1,640.4 ft" and 2000 becomes "1.2 mi".
                    text = new FormattedText(length < 1000 ? $"{new UnitValue(length, Unit.Meter).ConvertTo(Unit.Feet).ToDouble():N1} {Unit.Feet.ToShortString()}" : $"{new UnitValue(length, Unit.Meter).ConvertTo(Unit.Mile).ToDouble():N1} {Unit.Mile.ToShortString()}",
                        CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface, FontSize, Foreground);
                    break;
                case UnitSystem.Metric:
                    // Metric labels have no decimals, so 750 shows as 750 m and 4000 as 4 km.
                    text = new FormattedText(length < 1000 ? $"{length:0} {Unit.Meter.ShortDisplay}" : $"{length / 1000:0} {Unit.Kilometer.ShortDisplay}",
                        CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface, FontSize, Foreground);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Falls back to the map's background when none is set, then draws the two end ticks
            // and the base line.
            drawingContext.DrawRectangle(Background ?? ParentMap.Background, null, new Rect(size));
            drawingContext.DrawLine(Pen, new Point(x1, y1), new Point(x1, y2));
            drawingContext.DrawLine(Pen, new Point(x2, y1), new Point(x2, y2));
            drawingContext.DrawLine(Pen, new Point(x1, y2), new Point(x2, y2));
            // The label is centred horizontally along the top edge.
            drawingContext.DrawText(text, new Point((size.Width - text.Width) / 2, 0));
        }
    }
}
