// Stand-in for H.Pipes (not served on NuGet here): the event arguments of its pipe client.
using System;

namespace H.Pipes.Args
{
    public class ConnectionMessageEventArgs<T> : EventArgs
    {
        public ConnectionMessageEventArgs(T message)
        {
            Message = message;
        }

        public T Message { get; }
    }

    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
