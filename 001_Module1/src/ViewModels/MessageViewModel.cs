namespace Module1.ViewModels {
    using mosquitto.net;
    using Microsoft.Practices.Prism.ViewModel;
    using System;

    public class MessageViewModel: NotificationObject {
        private Message _m;
        /// <summary>
        /// Payload-less instance; Date still records creation time, not broker time.
        /// </summary>
        public MessageViewModel() {
            _m = default(Message);
            Date = DateTime.Now;
        }
        public MessageViewModel(Message m) {
            _m = m;
            // Date is when this object was made, i.e. arrival in the UI, not when the message was
            // published.
            Date = DateTime.Now;
        }

        public int Mid { get { return _m.Mid; } }
        public string Qos { get { return _m.Qos.ToString(); } }
        public string Topic { get { return _m.Topic; } }
        /// <summary>
        /// Payload is shown as ASCII text, so binary payloads display as-is without decoding.
        /// </summary>
        public string Payload { get { return Message.ToAscii(_m.Payload); } }
        public DateTime Date { get; private set; }
    }
}
