using System;

namespace SolneRo
{
    /// <summary>
    /// The server answered with an error code; msg is the message, code and data are kept as sent.
    /// </summary>
    public class ApiException : Exception
    {
        public int Code { get; private set; }
        public string ServerData { get; private set; }

        public ApiException(int code, string msg, string data) : base(msg)
        {
            this.Code = code;
            this.ServerData = data;
        }
    }
}
