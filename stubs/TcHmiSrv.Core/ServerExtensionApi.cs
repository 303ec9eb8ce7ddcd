// Stand-in for the TwinCAT HMI server's extension API (the server is a host program that can't be
// had here): the types that a server extension uses, with the members that it calls.
using System;
using System.Collections.Generic;
using TcHmiSrv.Core.General;
using TcHmiSrv.Core.Tools.Management;

namespace TcHmiSrv.Core
{
    /// <summary>
    /// An extension that the server loads; the server calls Init once.
    /// </summary>
    public interface IServerExtension
    {
        ErrorValue Init();
    }

    /// <summary>
    /// One command of a request: the symbol it maps to, the value written, if any, and what the
    /// extension answers.
    /// </summary>
    public class Command
    {
        public Command(string mapping, object writeValue = null)
        {
            Mapping = mapping;
            WriteValue = writeValue;
            IsSet = writeValue != null;
        }

        public string Mapping { get; }
        public bool IsSet { get; }
        public object WriteValue { get; }
        public object ReadValue { get; set; }
        public uint ExtensionResult { get; set; }
        public string ResultString { get; set; }
    }
}

namespace TcHmiSrv.Core.General
{
    public enum ErrorValue
    {
        HMI_E_OK,
        HMI_E_EXTENSION
    }

    public class TcHmiException : Exception
    {
        public TcHmiException(string message, ErrorValue errorValue) : base(errorValue + ": " + message)
        {
        }
    }
}

namespace TcHmiSrv.Core.Tools.Management
{
    /// <summary>
    /// The commands of one request, and the request's result.
    /// </summary>
    public class CommandGroup : List<Command>
    {
        public uint Result { get; set; }
    }
}

namespace TcHmiSrv.Core.Listeners
{
    public static class RequestListenerEventArgs
    {
        public class OnRequestEventArgs : EventArgs
        {
            public OnRequestEventArgs(CommandGroup commands)
            {
                Commands = commands;
            }

            public CommandGroup Commands { get; }
        }
    }

    /// <summary>
    /// An extension creates one to hear its requests.
    /// </summary>
    public class RequestListener
    {
        private static RequestListener lastCreated;

        public RequestListener()
        {
            lastCreated = this;
        }

        public event EventHandler<RequestListenerEventArgs.OnRequestEventArgs> OnRequest;

        /// <summary>
        /// Host side: the server hands a request to the listener of the extension it loaded, the
        /// listener created last (the real server keeps its listeners itself).
        /// </summary>
        public static void Request(CommandGroup commands)
        {
            lastCreated.OnRequest(lastCreated, new RequestListenerEventArgs.OnRequestEventArgs(commands));
        }
    }
}
