/*
 * User control for publishing messages. Its constructor wraps the injected aggregator and shared
 * MQTT client in a new PublishViewModel, which becomes the binding context.
 */
namespace Module1.Views {
    using mosquitto.net;
    using Module1.ViewModels;
    using Microsoft.Practices.Prism.Events;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for PublishView.xaml
    /// </summary>
    public partial class PublishView : UserControl {
        public PublishView(IEventAggregator aggregator, IMosquitto mqtt) {
            InitializeComponent();
            DataContext = new PublishViewModel(aggregator, mqtt);
        }
    }
}
