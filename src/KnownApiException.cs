using System;

namespace SolneRo
{
    /// <summary>
    /// A failure whose message is meant for the user: network failure, membership due, failed query.
    /// </summary>
    public class KnownApiException : Exception
    {
        public KnownApiException(string msg) : base(msg)
        {
        }
    }
}
