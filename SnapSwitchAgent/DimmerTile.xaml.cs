using System;
using System.Windows;

namespace SnapSwitch
{
    /// <summary>
    /// A tile for displaying light status.
    /// </summary>
    public partial class DimmerTile : TileControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DimmerTile"/> class.
        /// </summary>
        public DimmerTile()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Provides the behavior for the Measure pass of Silverlight layout. Classes can override this method to define their own Measure pass behavior.
        /// </summary>
        /// <param name="availableSize">The available size that this object can give to child objects. Infinity (<see cref="F:System.Double.PositiveInfinity"/>) can be specified as a value to indicate that the object will size to whatever content is available.</param>
        /// <returns>
        /// The size that this object determines it needs during layout, based on its calculations of child object allotted sizes.
        /// </returns>
        protected override Size MeasureOverride(Size availableSize)
        {
            var dimmer = DataContext as IsyDimmer;
            if (dimmer == null)
            {
                circle.Fill = null;
                fill.Fill = lightBrush;
                fill.Height = 40;
                slider.Margin = new Thickness();
            }
            else if (dimmer.IsOn)
            {
                circle.Fill = mediumBrush;
                fill.Fill = lightBrush;
                // The slider moves 70 pixels either way from centre. For example, an OnLevel of 0
                // gives a top margin of 70 (the slider sits low), 127 gives about 0, and 255 gives
                // a bottom margin of 70 (the slider sits high).
                slider.Margin = dimmer.OnLevel < 128
                    ? new Thickness(0, 70 * (1 - (dimmer.OnLevel / 255.0) * 2), 0, 0)
                    : new Thickness(0, 0, 0, 70 * (((dimmer.OnLevel / 255.0) - 0.5) * 2));
                // The fill is clamped to 0..79. Levels of 15 or below show empty, and 240 or above
                // show full; for example, 127.5 gives a fill height of 39.5.
                fill.Height = Math.Max(0, Math.Min(79, 79 * (dimmer.OnLevel - 15) / 225.0));
            }
            else
            {
                circle.Fill = darkBrush;
                fill.Fill = null;
                // When the dimmer is off, the slider rests at the bottom position whatever its
                // stored level.
                slider.Margin = new Thickness(0, 70, 0, 0);
            }

            // The state styling is applied here so that each Measure call in ToTile picks up the
            // current node state.
            return base.MeasureOverride(availableSize);
        }
    }
}
