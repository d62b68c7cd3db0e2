/*
 * Dashboard view model that turns a Mosquitto broker's $SYS statistics topics into bindable
 * figures. When the aggregator reports the broker connected, OnConnect subscribes to four $SYS
 * topic filters through the shared MQTT client. It routes each exact topic to a property after
 * parsing the payload as a number, and keeps every Rx subscription in one list. On a disconnect
 * those subscriptions are disposed and the four per-second meters return to zero. Sent and
 * received message totals are appended with timestamps to collections on the UI dispatcher, and
 * each history is trimmed once it spans more than twelve hours.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using Common;
using mosquitto.net;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.ViewModel;


namespace Module1.ViewModels {
    internal class DashboardViewModel : NotificationObject {
        /// <summary>
        /// Fills the meters, both histories and the client figures with fixed sample values. With
        /// no aggregator or client it never receives broker data. Setting BytesReceivedPerSecond
        /// works here because the field initializer has already built the meter list.
        /// </summary>
        public DashboardViewModel() {
            BytesReceivedPerSecond = 25.0;
            MessagesSent.Add(new KeyValuePair<DateTime, double>(DateTime.Now, 2000000));
            MessagesReceived.Add(new KeyValuePair<DateTime, double>(DateTime.Now, 3000000));
            ActiveClients = 600;
            TotalClients = 0.70;
        }
        public DashboardViewModel(IEventAggregator aggregator, IMosquitto mqtt) {
            _aggregator = aggregator;
            _mqtt = mqtt;
            // OnConnect runs for both connect (true) and disconnect (false) notices.
            _aggregator.GetEvent<BrokerConnectedEvent>().Subscribe(OnConnect);
            _perSecondMeters = new List<double> { 0.0, 0.0, 0.0, 0.0 };
        }

        public double BytesReceivedPerSecond {
            get { return _perSecondMeters[0]; }
            set {
                _perSecondMeters[0] = value;
                RaisePropertyChanged(() => BytesReceivedPerSecond);
            }
        }

        public double BytesSentPerSecond {
            get { return _perSecondMeters[1]; }
            set {
                _perSecondMeters[1] = value;
                RaisePropertyChanged(() => BytesSentPerSecond);
            }
        }

        public double MsgReceivedPerSecond {
            get { return _perSecondMeters[2]; }
            set {
                _perSecondMeters[2] = value;
                RaisePropertyChanged(() => MsgReceivedPerSecond);
            }
        }

        public double MsgSentPerSecond {
            get { return _perSecondMeters[3]; }
            set {
                _perSecondMeters[3] = value;
                RaisePropertyChanged(() => MsgSentPerSecond);
            }
        }
        public double MsgInFlight {
            get { return _msgInFlight; }
            set {
                _msgInFlight = value;
                RaisePropertyChanged(() => MsgInFlight);
            }
        }

        public ObservableCollection<KeyValuePair<DateTime, double>> MessagesSent {
            get { return _messagesSent; }
            set {
                _messagesSent = value;
            }
        }

        public ObservableCollection<KeyValuePair<DateTime, double>> MessagesReceived {
            get { return _messagesReceived; }
            set {
                _messagesReceived = value;
            }
        }

        public int ActiveClients {
            get { return _activeClients; }
            set {
                _activeClients = value;
                RaisePropertyChanged(() => ActiveClients);
            }
        }

        public double TotalClients {
            get { return _totalClients; }
            set {
                _totalClients = value;
                RaisePropertyChanged(() => TotalClients);
            }
        }

        private double _msgInFlight;
        private int _activeClients;
        private double _totalClients;
        private readonly IEventAggregator _aggregator;
        private readonly IMosquitto _mqtt;

        /// <summary>
        /// Slots 0 to 3 back BytesReceivedPerSecond, BytesSentPerSecond, MsgReceivedPerSecond and
        /// MsgSentPerSecond, so a disconnect can zero all four by swapping in a new list.
        /// </summary>
        private List<double> _perSecondMeters = new List<double> { 0.0, 0.0, 0.0, 0.0 };
        ObservableCollection<KeyValuePair<DateTime, double>> _messagesSent =
                new ObservableCollection<KeyValuePair<DateTime, double>>();

        ObservableCollection<KeyValuePair<DateTime, double>> _messagesReceived =
                new ObservableCollection<KeyValuePair<DateTime, double>>();

        /// <summary>
        /// Holds every Rx subscription made in OnConnect so that a disconnect can dispose them
        /// together.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

        private void OnConnect(bool connected) {
            // '+' matches exactly one topic level, so this filter reaches $SYS/broker/bytes/per
            // second/received and .../sent.
            const string sys = "$SYS/broker/bytes/+/+";
            if (connected) {
                var messages = _mqtt.Subscribe(sys, Qos.Once);
                _subscriptions.AddRange(new[] {
                    messages.Where(m => m.Topic == "$SYS/broker/bytes/per second/received")
                            .Subscribe(m => {
                                      // Payloads are numbers as text with a '.' whatever the
                                      // locale; a non-numeric payload makes Parse throw inside the
                                      // observer.
                                      BytesReceivedPerSecond =
                                              Double.Parse(Message.ToAscii(m.Payload), CultureInfo.InvariantCulture);
                                  }),
                    messages.Where(m => m.Topic == "$SYS/broker/bytes/per second/sent")
                            .Subscribe(m => {
                                      BytesSentPerSecond =
                                              Double.Parse(Message.ToAscii(m.Payload), CultureInfo.InvariantCulture);
                                  })
                });
                // Every message on the bytes filter, whichever handler it matched, is also
                // forwarded through MqttMessageReceived to any other subscriber.
                _subscriptions.Add(messages.Subscribe(m => { _aggregator.GetEvent<MqttMessageReceived>().Publish(m); }));

                messages = _mqtt.Subscribe("$SYS/broker/messages/+/+", Qos.Once);
                _subscriptions.AddRange(new[] {
                    messages.Where(m => m.Topic == "$SYS/broker/messages/per second/received")
                            .Subscribe(m => {
                                      MsgReceivedPerSecond =
                                              Double.Parse(Message.ToAscii(m.Payload), CultureInfo.InvariantCulture);
                                  }),
                    messages.Where(m => m.Topic == "$SYS/broker/messages/per second/sent")
                            .Subscribe(m => {
                                      MsgSentPerSecond =
                                              Double.Parse(Message.ToAscii(m.Payload), CultureInfo.InvariantCulture);
                                  })
                });

                // This single-level filter delivers inflight, sent and received, and each is
                // routed below by exact topic match.
                messages = _mqtt.Subscribe("$SYS/broker/messages/+", Qos.Once);
                _subscriptions.Add(messages.Where(m => m.Topic == "$SYS/broker/messages/inflight")
                               .Subscribe(m => {
                                              MsgInFlight = Double.Parse(Message.ToAscii(m.Payload), CultureInfo.InvariantCulture);
                                          }));
                _subscriptions.Add(messages.Where(m => m.Topic == "$SYS/broker/messages/sent")
                               .Subscribe(m => {
                                              // Totals go into the timestamped history rather than
                                              // a plain property, and the name string tells
                                              // AddMessages which property to announce.
                                              AddMessages("MessagesSent", MessagesSent,
                                                      Double.Parse(Message.ToAscii(m.Payload), CultureInfo.InvariantCulture));
                                          }));
                _subscriptions.Add(messages.Where(m => m.Topic == "$SYS/broker/messages/received")
                               .Subscribe(m => {
                                              AddMessages("MessagesReceived",
                                                      MessagesReceived,
                                                      Double.Parse(Message.ToAscii(m.Payload), CultureInfo.InvariantCulture));
                                          }));
                _subscriptions.Add(messages.Subscribe(m => { _aggregator.GetEvent<MqttMessageReceived>().Publish(m); }));

                messages = _mqtt.Subscribe("$SYS/broker/clients/+", Qos.Once);
                _subscriptions.Add(messages.Where(m => m.Topic == "$SYS/broker/clients/active")
                               .Subscribe(m => {
                                              // Parsed as an integer with the current culture, so
                                              // a payload such as 12.0 makes Parse throw.
                                              ActiveClients = Int32.Parse(Message.ToAscii(m.Payload));
                                          }));
                _subscriptions.Add(messages.Where(m => m.Topic == "$SYS/broker/clients/total")
                               .Subscribe(m => {
                                              // Scaled by 1500: a total of 750 clients gives 0.5,
                                              // and 1500 or more gives 1.0 or above.
                                              TotalClients =
                                                      Double.Parse(Message.ToAscii(m.Payload), CultureInfo.InvariantCulture) /
                                                      1500.0;
                                          }));
                _subscriptions.Add(messages.Subscribe(m => {
                    _aggregator.GetEvent<MqttMessageReceived>().Publish(m);
                }));
            } else {
                // Disposing detaches each handler from the client's streams, and clearing the list
                // lets the next connect start fresh.
                foreach (var subscription in _subscriptions)
                    subscription.Dispose();
                _subscriptions.Clear();
                // A new list of zeros resets all four meters without going through their setters.
                // MsgInFlight, the client figures and both histories keep their last values.
                _perSecondMeters = new List<double> { 0.0, 0.0, 0.0, 0.0 };
                RaisePropertyChanged("");
            }
        }

        /// <summary>
        /// Appends a timestamped value to a history collection, dropping at most one oldest entry
        /// per call once the stored span exceeds twelve hours.
        /// </summary>
        private void AddMessages(string property, ObservableCollection<KeyValuePair<DateTime, double>> collection,
                double value) {
            // Queued on the UI dispatcher because the collections are bound to the view and must
            // change on its thread; the handler returns without waiting.
            Application.Current.Dispatcher.BeginInvoke(new Action(delegate {
                if (collection.Count > 0) {
                    // The span is measured between existing entries before the new one is added:
                    // with the first at 08:00 and the last at 20:30 the span is 12.5 hours, so the
                    // 08:00 entry is removed.
                    var timeSpan = collection.Last().Key - collection.First().Key;
                    if (timeSpan.TotalHours > 12) collection.RemoveAt(0);
                }
                collection.Add(new KeyValuePair<DateTime, double>(DateTime.Now, value));
                RaisePropertyChanged(property);
            }));
        }
    }
}
