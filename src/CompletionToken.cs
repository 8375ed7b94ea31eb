using System;
using System.Threading;

namespace Reader3Managed.Common
{
    /// <summary>
    /// Returned by every Begin call and handed to its End call. It is completed by the native
    /// completion callback, before the caller's callback runs.
    /// </summary>
    public sealed class CompletionToken
    {
        internal readonly object Owner;
        internal readonly Command Command;
        internal readonly Action<CompletionToken> Callback;
        /// <summary>
        /// What the End call needs from its Begin call, such as the ids asked for.
        /// </summary>
        internal readonly object State;
        internal readonly ManualResetEventSlim Done = new ManualResetEventSlim();
        internal IntPtr Native;
        internal int Ended;

        internal CompletionToken(object owner, Command command, Action<CompletionToken> callback, object state)
        {
            Owner = owner;
            Command = command;
            Callback = callback;
            State = state;
        }

        /// <summary>
        /// True once the EPD has answered; the End call then returns without waiting.
        /// </summary>
        public bool IsCompleted
        {
            get { return Done.IsSet; }
        }
    }

    /// <summary>
    /// The one way failures reach callers: the stack and every End call throw it with the
    /// DllReturnCode that the native library or the EPD gave.
    /// </summary>
    public class EpdException : Exception
    {
        public EpdException(DllReturnCode errorCode)
            : this(errorCode, errorCode.ToString())
        {
        }

        public EpdException(DllReturnCode errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public DllReturnCode ErrorCode { get; private set; }
    }
}
