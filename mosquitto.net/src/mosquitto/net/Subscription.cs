/*
 * Groups a topic, its QoS and a list of message handlers.
 */
using System;
using System.Collections.Generic;

namespace mosquitto.net
{
    class Subscription
    {
        public string Topic { get; set; }
        public Qos Qos { get; set; }
        public List<Action<IMosquitto, Message>> Subscribers { get; set; }
    }
}
