using System.Windows.Controls;

namespace FormaRhino
{
    /// <summary>
    /// Interaction logic for TerrainDropdown.xaml
    /// </summary>
    public partial class TerrainDropdown : UserControl
    {
        /// <summary>
        /// Menu whose button and popup are declared in the markup.
        /// </summary>
        public TerrainDropdown()
        {
            InitializeComponent();
        }
    }
}
