/*
 * View model for a publish form that sends a topic, text content, QoS and retain flag through the
 * shared MQTT client. The command's can-execute check reads CanPublish, which starts false and
 * follows the broker connect and disconnect notices from the aggregator. Each notice makes the
 * command re-query, so bound buttons enable or disable.
 */
using System;
using System.Text;
using Common;
using mosquitto.net;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.ViewModel;

namespace Module1.ViewModels {
    internal class PublishViewModel : NotificationObject {
        public PublishViewModel() {
            // The command re-checks CanPublish only when RaiseCanExecuteChanged is called.
            PublishCommand = new DelegateCommand(Publish, () => CanPublish);
            Qos = Qos.Once;
            CanPublish = false;
        }
        public PublishViewModel(IEventAggregator aggregator, IMosquitto mqtt) : this() {
            _aggregator = aggregator;
            _mqtt = mqtt;

            // UIThread delivery keeps command updates on the dispatcher, and the true flag holds a
            // strong reference so the subscription lives as long as the aggregator.
            _aggregator.GetEvent<BrokerConnectedEvent>().Subscribe(OnBrokerConnected,
                ThreadOption.UIThread, true);
        }

        public DelegateCommand PublishCommand { get; set; }

        public string Topic {
            get { return _topic; }
            set {
                _topic = value;
                RaisePropertyChanged(() => Topic);
            }
        }

        public string Content {
            get { return _content; }
            set {
                _content = value;
                RaisePropertyChanged(() => Content);
            }
        }

        public Qos Qos {
            get { return _qos; }
            set {
                _qos = value;
                RaisePropertyChanged(() => Qos);
            }
        }

        public bool Retain {
            get { return _retain; }
            set {
                _retain = value;
                RaisePropertyChanged(() => Retain);
            }
        }

        public bool CanPublish {
            get { return _canPublish; }
            set {
                _canPublish = value;
                RaisePropertyChanged(() => CanPublish);
            }
        }

        void Publish() {
            // mid is passed by ref, so the client can write a message id into it; the value is not
            // read afterwards.
            ushort mid = 0;
            // Null content is sent as an empty payload, and text is UTF-8 encoded, so "hé" becomes
            // three bytes.
            _mqtt.Publish(ref mid, Topic, Encoding.UTF8.GetBytes(Content ?? string.Empty), Qos, Retain);
        }

        private void OnBrokerConnected(bool connected) {
            CanPublish = connected;
            // Setting CanPublish alone does not re-enable a DelegateCommand; this call makes bound
            // controls query it again.
            PublishCommand.RaiseCanExecuteChanged();
        }
        private string _topic;
        private string _content;
        private Qos _qos;
        private bool _retain;
        private bool _canPublish;

        private readonly IEventAggregator _aggregator;
        private readonly IMosquitto _mqtt;
    }
}
