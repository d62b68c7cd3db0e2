namespace Dashboard {
    using System.Windows;

    /// <summary>
    /// Interaction logic for Shell.xaml: the window whose regions hold the views.
    /// </summary>
    public partial class Shell : Window {
        public Shell() {
            InitializeComponent();
        }
    }
}
