namespace Norbenor.Transfer
{
    /// <summary>State of one file of a transfer</summary>
    public enum FileState
    {
        TRANSFERRING,
        FINISHED,
        FAILED
    }

    /// <summary>Statistics of one file of a transfer</summary>
    public class FileStats
    {
        /// <summary>Name of the file at the source</summary>
        public string name;

        /// <summary>Error description, when the file failed</summary>
        public string errDescription;

        /// <summary>Error code, when the file failed</summary>
        public int errCode;

        /// <summary>State of the file</summary>
        public FileState state;

        /// <summary>Bytes written without a gap from the start</summary>
        public long contiguousBytes;

        /// <summary>Size of the file</summary>
        public long sizeBytes;

        /// <summary>First byte of the file to transfer</summary>
        public long startByte;

        /// <summary>End of the byte range to transfer</summary>
        public long endByte;

        /// <summary>Bytes written so far</summary>
        public long writtenBytes;

        /// <summary>Gets a copy of these statistics</summary>
        public FileStats Clone()
        {
            return (FileStats)MemberwiseClone();
        }
    }
}
