using System.Windows.Controls;

namespace teams.ui.alert_window.components
{
    /// <summary>
    /// The busy indicator shown in the dialogs' button row.
    /// </summary>
    public partial class spinner : UserControl
    {
        public spinner()
        {
            InitializeComponent();
        }
    }
}
