/*
 * Read-only wrapper that exposes a received MQTT message's id, QoS, topic and ASCII-decoded
 * payload for display, stamped with a local time.
 */
namespace Module1.ViewModels {
    using mosquitto.net;
    using Microsoft.Practices.Prism.ViewModel;
    using System;

    public class MessageViewModel: NotificationObject {
        private Message _message;
        public MessageViewModel() {
            _message = default(Message);
            // Date is the wrapper's creation time, not a time carried by the message.
            Date = DateTime.Now;
        }
        public MessageViewModel(Message m) {
            _message = m;
            Date = DateTime.Now;
        }

        public int Mid { get { return _message.Mid; } }
        public string Qos { get { return _message.Qos.ToString(); } }
        public string Topic { get { return _message.Topic; } }
        public string Payload { get { return Message.ToAscii(_message.Payload); } }
        public DateTime Date { get; private set; }
    }
}
