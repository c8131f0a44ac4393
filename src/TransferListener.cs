namespace Norbenor.Transfer
{
    /// <summary>A listener of transfer sessions, added through Session.addListener</summary>
    public interface TransferListener
    {
    }

    /// <summary>A listener of the events of a file transfer session</summary>
    public interface FileTransferListener : TransferListener
    {
        /// <summary>Called for each event of the session</summary>
        /// <param name="evnt">The event</param>
        /// <param name="sessionStats">The session statistics at the event</param>
        /// <param name="fileStats">The statistics of the file in context, or null</param>
        void fileSessionEvent(TransferEvent evnt, SessionStats sessionStats, FileStats fileStats);
    }
}
