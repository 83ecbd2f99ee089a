using System;

namespace ARClientMobileRAW
{
    /// <summary>
    /// Raised through ClientException when the relay answers "err", i.e. refuses the client's id.
    /// </summary>
    public class IDException : Exception
    {
        public IDException() : base("Die ID des Clients wurde vom Relay abgelehnt (Antwort \"err\").")
        {
        }
    }
}
