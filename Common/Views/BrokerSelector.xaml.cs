/*
 * Builds the control and sets its DataContext to a new BrokerSelectorViewModel that uses the same
 * aggregator and client it was given.
 */
namespace Common.Views {
    using Common.ViewModels;
    using Microsoft.Practices.Prism.Events;
    using mosquitto.net;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for BrokerSelector.xaml
    /// </summary>
    public partial class BrokerSelector : UserControl {
        public BrokerSelector(IEventAggregator aggregator, IMosquitto mqtt) {
            InitializeComponent();
            DataContext = new BrokerSelectorViewModel(aggregator, mqtt);
        }
    }
}
