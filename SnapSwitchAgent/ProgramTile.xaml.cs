namespace SnapSwitch
{
    /// <summary>
    /// A tile for listing a program.
    /// </summary>
    public partial class ProgramTile : TileControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProgramTile"/> class.
        /// </summary>
        public ProgramTile()
        {
            // Program tiles apply no state styling of their own.
            InitializeComponent();
        }
    }
}
