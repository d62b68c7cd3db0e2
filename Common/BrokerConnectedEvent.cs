namespace Common {
    using Microsoft.Practices.Prism.Events;

    /// <summary>
    /// The payload is true once the shared client is connected, and false once it is disconnected.
    /// </summary>
    public class BrokerConnectedEvent : CompositePresentationEvent<bool> {
    }
}
