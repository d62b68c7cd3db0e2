/*
 * Builds the control and binds it to a new BrokerStatusViewModel, which subscribes to this
 * aggregator's BrokerConnectedEvent as it is created.
 */
namespace Common.Views {
    using Common.ViewModels;
    using Microsoft.Practices.Prism.Events;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for BrokerStatusView.xaml
    /// </summary>
    public partial class BrokerStatusView : UserControl {
        public BrokerStatusView(IEventAggregator aggregator) {
            InitializeComponent();
            DataContext = new BrokerStatusViewModel(aggregator);
        }
    }
}
