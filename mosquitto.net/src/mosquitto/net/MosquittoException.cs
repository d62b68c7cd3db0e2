/*
 * Carries a failing ReturnCode; its message is the code's description text.
 */
using System;

namespace mosquitto.net
{
    public class MosquittoException : Exception
    {
        public MosquittoException(ReturnCode rc):base(rc.ToString())
        {
            Rc = rc;
        }

        public ReturnCode Rc { get; private set; }
    }
}
