/*
 * Carries an ISY error kind together with the request text, response text and exception behind it,
 * as event data set once by the constructor and read-only to other classes.
 */
using System;

namespace SnapSwitch
{
    public class IsyErrorEventArgs : EventArgs
    {
        public IsyErrorEventArgs(IsyError error, string request, string response, Exception ex)
        {
            Error = error;
            Request = request;
            Response = response;
            Exception = ex;
        }

        public IsyError Error { get; private set; }
        public string Request { get; private set; }
        public string Response { get; private set; }
        public Exception Exception { get; private set; }
    }
}
