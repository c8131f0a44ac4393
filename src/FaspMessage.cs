using System.Diagnostics;
using System.Text;

namespace Norbenor.Transfer
{
    /// <summary>A management message to the transfer client: a FASPMGR 2 line, the Type, one
    /// Key: Value line a field, and an empty line at the end</summary>
    public class FaspMessage
    {
        private readonly string id;
        private string type;
        private readonly StringBuilder fields = new StringBuilder();

        /// <summary>Creates a message of the session with this id</summary>
        public FaspMessage(string id)
        {
            this.id = id;
        }

        /// <summary>Sets the message type, such as RATE or CANCEL</summary>
        public void setType(string type)
        {
            this.type = type;
        }

        /// <summary>Adds a field, in the order of the calls</summary>
        public void addField(string key, string value)
        {
            fields.Append(key).Append(": ").Append(value).Append('\n');
        }

        /// <summary>Gets the text of the message</summary>
        public string constructMessage()
        {
            string message = "FASPMGR 2\nType: " + type + "\n" + fields + "\n";
            Logger.Log(TraceEventType.Verbose, id + " - Sending " + type + " message\n" + message);
            return message;
        }
    }
}
