/*
 * Starts as Disconnected and sets Status from each BrokerConnectedEvent payload, raising
 * PropertyChanged so that the bound view redraws.
 */
namespace Common.ViewModels {
    using Microsoft.Practices.Prism.Events;
    using Microsoft.Practices.Prism.ViewModel;

    /// <summary>
    /// Shows Connected or Disconnected, after the last BrokerConnectedEvent.
    /// </summary>
    public class BrokerStatusViewModel : NotificationObject {
        public BrokerStatusViewModel(IEventAggregator aggregator) {
            Status = "Disconnected";
            // A publish made before this constructor runs is not replayed, so the status stays
            // Disconnected until the next event.
            aggregator.GetEvent<BrokerConnectedEvent>().Subscribe(OnBrokerConnected);
        }

        public string Status {
            get { return _status; }
            set {
                _status = value;
                RaisePropertyChanged(() => Status);
            }
        }

        private void OnBrokerConnected(bool connected) {
            Status = connected ? "Connected" : "Disconnected";
        }

        private string _status;
    }
}
