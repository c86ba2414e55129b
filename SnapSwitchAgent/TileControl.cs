using System;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ImageTools;
using ImageTools.IO.Png;
using Microsoft.Phone.Shell;

namespace SnapSwitch
{
    /// <summary>
    /// An instance of a <see cref="UserControl"/> that represents a node on the phone's start screen.
    /// </summary>
    public class TileControl : UserControl
    {
        /// <summary>
        /// The standard size of a tile.
        /// </summary>
        public const int TileSize = 173;

        internal static readonly Brush whiteBrush = new SolidColorBrush(Colors.White);
        internal static readonly Brush lightBrush = new SolidColorBrush(Color.FromArgb(0xa0, 0xff, 0xff, 0xff));
        internal static readonly Brush mediumBrush = new SolidColorBrush(Color.FromArgb(0x60, 0xff, 0xff, 0xff));
        internal static readonly Brush darkBrush = new SolidColorBrush(Color.FromArgb(0x50, 0x00, 0x00, 0x00));

        private static PngEncoder pngEncoder;

        /// <summary>
        /// Identifies the <see cref="Title"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TitleProperty
            = DependencyProperty.Register("Title", typeof(string), typeof(TileControl), null);

        /// <summary>
        /// Initializes the <see cref="TileControl"/> class.
        /// </summary>
        static TileControl()
        {
            // Registering the encoder once in the static constructor means every instance shares
            // one PngEncoder.
            ImageTools.IO.Encoders.AddEncoder<PngEncoder>();
            pngEncoder = new PngEncoder();
        }

        /// <summary>
        /// Gets a tile control appropriate for the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="isLive">A value indicating whether to set the control's data context so it shows the live node state.</param>
        /// <returns>The appropriate tile, or <c>null</c> if the node type is illegal.</returns>
        public static TileControl GetTileForNode(IsyNode node, bool isLive)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }

            // The tile type comes from a naming convention: IsyDimmer maps to DimmerTile, and
            // IsyProgram maps to ProgramTile.
            string tileControlName = node.GetType().Name + "Tile";
            if (tileControlName.StartsWith("Isy"))
            {
                tileControlName = tileControlName.Substring(3);
            }
            const string DefaultTileControlName = "SwitchTile";
            string ns = typeof(TileControl).Namespace;
            // Node types with no matching tile class fall back to SwitchTile, so the result is
            // null only if SwitchTile itself cannot be found.
            Type tileType = Type.GetType(ns + '.' + tileControlName) ??
                Type.GetType(ns + '.' + DefaultTileControlName);

            TileControl tileControl = null;
            if (tileType != null)
            {
                tileControl = (TileControl)Activator.CreateInstance(tileType);
                tileControl.Title = node.Name;
                tileControl.TileId = node.Address;

                if (isLive)
                {
                    // Without a data context, the tiles draw their neutral look and not the live
                    // on/off state.
                    tileControl.DataContext = node;
                }
            }

            return tileControl;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TileControl"/> class.
        /// </summary>
        public TileControl()
        {
            TileId = string.Empty;
            // Setting min, max and actual sizes together fixes the control at 173x173, whatever
            // its container offers.
            Width = MinWidth = MaxWidth = Height = MinHeight = MaxHeight = TileSize;
            Foreground = new SolidColorBrush(Colors.White);

            if (DesignerProperties.IsInDesignTool)
            {
                Background = new SolidColorBrush(Color.FromArgb(0xff, 0x00, 0xc0, 0xc0));
            }
        }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>The title.</value>
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the tile id.
        /// </summary>
        /// <value>The tile id.</value>
        public string TileId
        {
            get; set;
        }

        /// <summary>
        /// Converts the current instance of (this <see cref="TileControl"/>) into a <see cref="StandardTileData"/>.
        /// </summary>
        /// <returns></returns>
        public StandardTileData ToTile()
        {
            // The control is never placed in a visual tree, so it must be measured and arranged by
            // hand before it is drawn to a bitmap. The measure pass is also when the tile
            // subclasses apply their state colours.
            Measure(new Size(TileSize, TileSize));
            Arrange(new Rect(0, 0, TileSize, TileSize));

            WriteableBitmap bmp = new WriteableBitmap(this, null);
            var extendedImage = bmp.ToImage();

            // The ShellContent folder under Shared is where the shell may read tile images. The
            // file name includes the node address, so each node has one image, and it is
            // overwritten on each render.
            string tileUri = @"/Shared/ShellContent/Tile " + TileId + ".png";
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (store.FileExists(tileUri))
                {
                    store.DeleteFile(tileUri);
                }
                using (IsolatedStorageFileStream stream = store.CreateFile(tileUri))
                {
                    pngEncoder.Encode(extendedImage, stream);
                }
            }
            
            return new StandardTileData
            {
                Title = Title,
                BackgroundImage = new Uri(@"isostore:" + tileUri)
            };
        }

        /// <summary>
        /// Performs an implicit conversion from <see cref="TileControl"/> to <see cref="StandardTileData"/>.
        /// </summary>
        /// <param name="tileControl">The control.</param>
        /// <returns>The result of the conversion.</returns>
        public static implicit operator StandardTileData(TileControl tileControl)
        {
            // Converting a null control gives null rather than throwing.
            if (tileControl == null)
            {
                return null;
            }

            return tileControl.ToTile();
        }
    }
}
