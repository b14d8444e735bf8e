using System;
using System.Text;
using System.Messaging;
using System.IO;

namespace Seagull.Integrations.Actions
{
    //
    // Summary:
    //     Defines a formatter that serializes a plain text payload.
    public class PlainTextFormatter : IMessageFormatter, ICloneable
    {
        private Encoding _encoding;

        public PlainTextFormatter(Encoding encoding)
        {
            this._encoding = encoding;
        }

        public bool CanRead(Message message)
        {
            return true;
        }
        
        public object Read(Message message)
        {
            // A received body stream may stand at its end.
            message.BodyStream.Position = 0;
            StreamReader sr = new StreamReader(message.BodyStream, this._encoding);
            try
            {
                return sr.ReadToEnd();
            }
            finally
            {
                sr.Close();
            }
        }
        
        public void Write(Message message, object obj)
        {
            MemoryStream stream = new MemoryStream(this._encoding.GetBytes((string)obj));
            message.BodyStream = stream;
        }
        //
        // Summary:
        //     Creates a new instance of the object that implements this interface.
        //
        // Returns:
        //     A new formatter that is exactly like the original formatter, with the same
        //     settings.
        public object Clone()
        {
            return new PlainTextFormatter(this._encoding);
        }
    }
}
