using System;
using System.Collections.Generic;
using System.IO;

namespace Norbenor.Transfer
{
    /// <summary>Parameters of a transfer</summary>
    public class XferParams
    {
        /// <summary>Keep the session open for sources added later, until it is stopped</summary>
        public bool persist;

        /// <summary>Cookie handed to the client, if set</summary>
        public string cookie;

        /// <summary>Transfer token handed to the client, if set</summary>
        public string token;

        /// <summary>Passphrase for content protection, if set</summary>
        public string contentProtectionPassphrase;

        /// <summary>How many client processes share one transfer</summary>
        public int nbProcesses = 1;
    }

    /// <summary>Paths on one side of a transfer</summary>
    public abstract class FileLocation
    {
        /// <summary>The paths</summary>
        protected internal List<string> paths;

        /// <summary>File that lists the source paths to the client, one a line</summary>
        public string TempFileName;

        protected FileLocation(string[] paths)
        {
            this.paths = new List<string>(paths);
        }

        /// <summary>Gets a copy of this location, with its own TempFileName</summary>
        internal FileLocation copy()
        {
            return (FileLocation)MemberwiseClone();
        }
    }

    /// <summary>Paths on this machine</summary>
    public class LocalFileLocation : FileLocation
    {
        public LocalFileLocation(params string[] paths) : base(paths)
        {
        }
    }

    /// <summary>Paths on a remote host, with the login to it</summary>
    public class RemoteFileLocation : FileLocation
    {
        /// <summary>Remote host name or IP</summary>
        protected internal string host;

        /// <summary>User of the remote host</summary>
        protected internal string user;

        /// <summary>Password of the user</summary>
        protected internal string password;

        public RemoteFileLocation(string host, string user, string password, params string[] paths) : base(paths)
        {
            this.host = host;
            this.user = user;
            this.password = password;
        }

        /// <summary>Gets the password of the user</summary>
        public string getPassword()
        {
            return password;
        }
    }

    /// <summary>A transfer order: its sources, its destination and its parameters</summary>
    public class JobOrder
    {
        private readonly FileLocation source;
        private readonly FileLocation destination;
        private readonly XferParams xferParams;

        /// <summary>Creates an order; the remote side, source or destination, is a RemoteFileLocation</summary>
        public JobOrder(FileLocation source, FileLocation destination, XferParams xferParams)
        {
            this.source = source;
            this.destination = destination;
            this.xferParams = xferParams;
        }

        public FileLocation getSource()
        {
            return source;
        }

        public FileLocation getDestination()
        {
            return destination;
        }

        public XferParams getXferParams()
        {
            return xferParams;
        }

        /// <summary>Is the destination remote</summary>
        public bool isUpload()
        {
            return destination is RemoteFileLocation;
        }

        /// <summary>
        /// Writes the source paths to a new temp file, which the source's TempFileName names, and
        /// gets the client's arguments for this order
        /// </summary>
        public List<string> buildCommand(Guid xferId, int xferRetry)
        {
            source.TempFileName = Path.GetTempFileName();
            File.WriteAllLines(source.TempFileName, source.paths);

            RemoteFileLocation remote = (RemoteFileLocation)(isUpload() ? destination : source);
            List<string> args = new List<string>();
            args.Add(isUpload() ? "--mode=send" : "--mode=recv");
            args.Add("--host=" + remote.host);
            args.Add("--user=" + remote.user);
            args.Add("--file-list=" + source.TempFileName);
            if (xferParams.persist)
            {
                args.Add("--keepalive");
            }
            args.Add("--xfer-id=" + xferId);
            args.Add("--xfer-retry=" + xferRetry);
            args.Add(destination.paths[0]);
            return args;
        }

        /// <summary>Deletes the temp file of the source paths</summary>
        public void cleanup()
        {
            if (source.TempFileName != null)
            {
                File.Delete(source.TempFileName);
            }
        }
    }
}
