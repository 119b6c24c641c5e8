/*
 * Exception whose message is the connecion_closed resource string from Properties.
 */
using BelraTix.Properties;
using System;
using System.Xml.Serialization;


namespace BelraTix.Net
{
    class ConnectionClosedException : System.Exception
    {
        public ConnectionClosedException() : base(Resources.connecion_closed)
        {
        }
    }
}
