/*
 * Holds the messages received on one topic and exposes them to the view with a live title. Both
 * the count and the title are computed from the Messages collection. Any change to that collection
 * raises change notifications for Messages and Title, so a bound header follows each added
 * message.
 */
namespace Module1.ViewModels
{
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;
    using Microsoft.Practices.Prism.ViewModel;
    using mosquitto.net;

    public class SubscriptionViewModel : NotificationObject
    {
        #region fields

        public SubscriptionViewModel()
        {
            // The default constructor adds one sample message with two payload bytes, as
            // design-time content.
            this.Messages.Add(new MessageViewModel(new Message {Mid = 1000, Qos = Qos.Confirmation, Payload = new byte[]{(byte)'A', (byte)'B'}}));
        }

        public SubscriptionViewModel(string topic, bool canUnsubscribe = true)
            : this()
        {
            // The sample message added by the chained constructor is cleared first, and the
            // handler is attached only after that, so the clear raises no notifications.
            this.Messages.Clear();
            this.CanUnsubscribe = canUnsubscribe;
            this._topic = topic;
            this.Messages.CollectionChanged += this.MessagesCollectionChanged;
        }

        private void MessagesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.RaisePropertyChanged(() => this.Messages);
            this.RaisePropertyChanged(() => this.Title);
        }

        private bool _canUnsubscribe;
        private readonly string _topic;
        private ObservableCollection<MessageViewModel> _messages = new ObservableCollection<MessageViewModel>();

        #endregion

        #region properties

        public string Topic { get { return this._topic; } }

        /// <summary>
        /// With topic "sensors" and three messages this yields "sensors (3)".
        /// </summary>
        public string Title { get { return string.Format("{0} ({1})", this._topic, this.Count); } }

        public int Count { get { return this.Messages.Count; } }

        public ObservableCollection<MessageViewModel> Messages
        {
            get { return _messages; }
            set { _messages = value; }
        }

        public bool CanUnsubscribe
        {
            get { return this._canUnsubscribe; }
            set
            {
                this._canUnsubscribe = value;
                this.RaisePropertyChanged(() => this.CanUnsubscribe);
            }
        }

        #endregion
    }
}
