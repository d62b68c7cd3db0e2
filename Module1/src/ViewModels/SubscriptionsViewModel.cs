/*
 * Manages the list of topic subscriptions against an MQTT client and routes incoming messages into
 * them. Broker connection state arrives through the event aggregator: OnConnected enables or
 * disables both commands and attaches or detaches the message handler. The subscribe command asks
 * the client to subscribe and adds an entry only when that call reports success. Removing an entry
 * from Subscriptions, by the unsubscribe command or by any other code, sends the broker
 * unsubscribe from the collection-changed handler.
 */
namespace Module1.ViewModels
{
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Windows;
    using Microsoft.Practices.Prism.Commands;
    using Microsoft.Practices.Prism.Events;
    using Microsoft.Practices.Prism.ViewModel;
    using mosquitto.net;
    using Common;

    public class SubscriptionsViewModel : NotificationObject
    {
        #region fields

        public SubscriptionsViewModel()
        {
            this.SubscribeCommand = new DelegateCommand(this.Subscribe, () => this.CanSubscribe);
            // Unsubscribing uses the same connected flag as subscribing and ignores the item's own
            // CanUnsubscribe value.
            this.UnsubscribeCommand = new DelegateCommand<SubscriptionViewModel>(this.Unsubscribe, vm => this.CanSubscribe);

            this.Subscriptions.CollectionChanged += this.SubscriptionsCollectionChanged;
            // Adding this entry does not touch _mqtt, which is still null here, because only
            // removals call the client.
            this.Subscriptions.Add(new SubscriptionViewModel("Test Topic"));
        }

        public SubscriptionsViewModel(IEventAggregator aggregator, IMosquitto mqtt) : this()
        {
            this._aggregator = aggregator;
            this._mqtt = mqtt;
            this._aggregator.GetEvent<BrokerConnectedEvent>().Subscribe(this.OnConnected);
        }

        private string _topic;
        private Qos _qos;
        private ObservableCollection<SubscriptionViewModel> _subscriptions = new ObservableCollection<SubscriptionViewModel>();
        private readonly IEventAggregator _aggregator;
        private readonly IMosquitto _mqtt;
        private bool _disposed;

        #endregion

        #region properties

        public string Topic
        {
            get { return this._topic; }
            set
            {
                this._topic = value;
                this.RaisePropertyChanged(() => this.Topic);
            }
        }

        public Qos Qos
        {
            get { return this._qos; }
            set
            {
                this._qos = value;
                this.RaisePropertyChanged(() => this.Qos);
            }
        }

        public ObservableCollection<SubscriptionViewModel> Subscriptions
        {
            get { return this._subscriptions; }
            set
            {
                this._subscriptions = value;
            }
        }

        public DelegateCommand SubscribeCommand { get; private set; }

        public DelegateCommand<SubscriptionViewModel> UnsubscribeCommand { get; private set; }

        #endregion

        #region methods

        private void Subscribe()
        {
            ushort id = 0;
            // The Topic and Qos bound from the view are sent unchanged, and a list entry is added
            // only if the client returns true.
            bool success = this._mqtt.Subscribe(ref id, this.Topic, this.Qos);
            if (success)
                this.Subscriptions.Add(new SubscriptionViewModel(this.Topic));
            
        }

        private void Unsubscribe(SubscriptionViewModel vm)
        {
            if (vm != null)
                this.Subscriptions.Remove(vm);
        }

        private void _mqtt_OnMessage(IMosquitto mqtt, Message message)
        {
            // The collection change is posted asynchronously to the application dispatcher, so the
            // list bound to the view is changed on the UI thread.
            Application.Current.Dispatcher.BeginInvoke(new System.Action(() => this.OnSubscription(message)));
        }

        private void OnSubscription(Message message)
        {
            // Matching is by exact string equality. A message on a/b does not land under an entry
            // subscribed with a wildcard filter such as a/#, and instead gets its own entry.
            var subscription = this.Subscriptions.Where(sub => sub.Topic == message.Topic).FirstOrDefault();
            if (subscription == null)
            {
                // A message for a topic with no entry creates one that cannot be unsubscribed,
                // since it was not made through the subscribe command.
                subscription = new SubscriptionViewModel(message.Topic, false);
                this.Subscriptions.Add(subscription);
            }
            subscription.Messages.Add(new MessageViewModel(message));
        }

        private void OnConnected(bool connected)
        {
            // Clear raises a Reset rather than a Remove, so no broker unsubscribe is sent for the
            // dropped entries. The clear is queued, while the flag and the commands update
            // immediately.
            Application.Current.Dispatcher.BeginInvoke(new System.Action(() => this.Subscriptions.Clear()));
            this.CanSubscribe = connected;
            this.SubscribeCommand.RaiseCanExecuteChanged();
            this.UnsubscribeCommand.RaiseCanExecuteChanged();

            // Tying the handler to connection state means messages are routed into the list only
            // while connected.
            if (connected)
                this._mqtt.OnMessage += this._mqtt_OnMessage;
            else
                this._mqtt.OnMessage -= this._mqtt_OnMessage;
        }

        private void SubscriptionsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Remove actions unsubscribe at the broker, once for each removed entry. Other
            // actions just refresh the property notification.
            if (e.Action == NotifyCollectionChangedAction.Remove)
                foreach (SubscriptionViewModel vm in e.OldItems)
                {
                    ushort id = 0;
                    this._mqtt.Unsubscribe(ref id, vm.Topic);
                }
            this.RaisePropertyChanged(() => this.Subscriptions);
        }

        private bool CanSubscribe { get; set; }

        #endregion

    }
}
