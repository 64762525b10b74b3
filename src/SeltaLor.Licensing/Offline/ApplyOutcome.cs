namespace SeltaLor.Licensing.Offline
{
    /// <summary>
    /// Resultat de l'application d'un ack serveur.
    /// </summary>
    public enum ApplyOutcome
    {
        Accepted,
        /// <summary>
        /// Ack rejected because its sequence number is not newer than the stored one.
        /// </summary>
        StaleSeq,
        StaleServerTime
    }
}
