using System.Windows;
using System.Diagnostics.CodeAnalysis;

namespace SnapSwitch
{
    /// <summary>
    /// A tile for displaying switch status.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "NodeView", Justification = "Matches our naming convention")]
    [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", MessageId = "NodeView", Justification = "Matches our naming convention")]
    public partial class SwitchTile : TileControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SwitchTile"/> class.
        /// </summary>
        public SwitchTile()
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
            // Any node type is accepted here because SwitchTile is also the fallback tile for
            // unmatched types.
            var node = DataContext as IsyNode;
            if (node == null)
            {
                // With no data context, the icon is drawn in full white on a clear disc as a
                // neutral preview.
                circle.Fill = null;
                arc.Fill = whiteBrush;
                bar.Fill = whiteBrush;
            }
            else if (node.IsOn)
            {
                circle.Fill = mediumBrush;
                arc.Fill = whiteBrush;
                bar.Fill = whiteBrush;
            }
            else
            {
                // When the node is off, a dark disc and a dimmed icon set it apart from the on
                // state.
                circle.Fill = darkBrush;
                arc.Fill = lightBrush;
                bar.Fill = lightBrush;
            }

            return base.MeasureOverride(availableSize);
        }
    }
}
