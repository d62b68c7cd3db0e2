/*
 * Holds the host and port that the view binds to, starting from the Arguments defaults, and
 * exposes two commands that drive the shared client. Connect and Disconnect both report the
 * outcome through BrokerConnectedEvent, so the status view follows each command without a
 * reference to this view model.
 */
namespace Common.ViewModels {
    using Microsoft.Practices.Prism.Commands;
    using Microsoft.Practices.Prism.Events;
    using Microsoft.Practices.Prism.ViewModel;
    using mosquitto.net;

    /// <summary>
    /// Connects the client to the host and port that the user types, and tells the other views
    /// through BrokerConnectedEvent. A failed connect publishes nothing.
    /// </summary>
    public class BrokerSelectorViewModel : NotificationObject {
        public BrokerSelectorViewModel(IEventAggregator aggregator, IMosquitto mqtt) {
            _aggregator = aggregator;
            _mqtt = mqtt;
            Host = Arguments.DefaultHost;
            Port = Arguments.DefaultPort;
            ConnectCommand = new DelegateCommand(Connect);
            DisconnectCommand = new DelegateCommand(Disconnect);
        }

        public string Host {
            get { return _host; }
            set {
                _host = value;
                RaisePropertyChanged(() => Host);
            }
        }

        public int Port {
            get { return _port; }
            set {
                _port = value;
                RaisePropertyChanged(() => Port);
            }
        }

        public DelegateCommand ConnectCommand { get; private set; }

        public DelegateCommand DisconnectCommand { get; private set; }

        /// <summary>
        /// Start only runs after Connect reports success, so the client's loop is never started for
        /// a broker that could not be reached, and subscribers see true only in that case.
        /// </summary>
        private void Connect() {
            if (_mqtt.Connect(Host, Port, Arguments.DefaultKeepAlive)) {
                _mqtt.Start();
                _aggregator.GetEvent<BrokerConnectedEvent>().Publish(true);
            }
        }

        /// <summary>
        /// False is published without looking at what Disconnect returns, so the status turns
        /// Disconnected after every disconnect command.
        /// </summary>
        private void Disconnect() {
            _mqtt.Disconnect();
            _aggregator.GetEvent<BrokerConnectedEvent>().Publish(false);
        }

        private string _host;
        private int _port;
        private readonly IEventAggregator _aggregator;
        private readonly IMosquitto _mqtt;
    }
}
