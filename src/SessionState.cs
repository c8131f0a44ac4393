namespace Norbenor.Transfer
{
    /// <summary>State of a transfer session, driven by the type of the last management message</summary>
    public enum SessionState
    {
        SUBMITTED,
        CONNECTING,
        AUTHENTICATING,
        STARTED,
        TRANSFERRING,
        FINISHED,
        FAILED
    }

    /// <summary>Events raised to the listeners of a transfer session</summary>
    public enum TransferEvent
    {
        CONNECTING,
        SESSION_START,
        RATE_MODIFICATION,
        FILE_START,
        PROGRESS,
        FILE_STOP,
        FILE_ERROR,
        SESSION_ERROR,
        SESSION_STOP
    }
}
