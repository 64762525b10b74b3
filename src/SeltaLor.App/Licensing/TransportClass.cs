namespace SeltaLor.App.Licensing
{
    /// <summary>
    /// How an exchange with the licence server went at the transport level. Ok means the server
    /// answered with a readable reply, whether that reply grants or refuses.
    /// </summary>
    public enum TransportClass
    {
        Ok,
        /// <summary>Name resolution, connection or timeout failure.</summary>
        NoInternet,
        TlsFailed,
        /// <summary>The server answered with an error status or an unreadable body.</summary>
        HttpError
    }
}
