namespace Common {
    using Microsoft.Practices.Prism.Events;
    using mosquitto.net;

    /// <summary>
    /// Carries a message that the shared client received to the other modules.
    /// </summary>
    public class MqttMessageReceived : CompositePresentationEvent<Message> {
    }
}
