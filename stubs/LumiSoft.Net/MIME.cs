// Stand-in for LumiSoft.Net's MIME classes (LumiSoft.Net.MIME), which no registry serves.
// Only the members that Norvatec.Crypto.SMimeSignature calls; the parsing is done by MimeKit.
using System.Collections.Generic;
using System.IO;
using System.Text;
using MimeKit;
using MimeKit.Cryptography;

namespace LumiSoft.Net.MIME
{
    public class MIME_Entity
    {
        internal readonly MimeEntity _Entity;

        internal MIME_Entity(MimeEntity entity)
        {
            _Entity = entity;
            ContentType = new MIME_h_ContentType(entity.ContentType);
            // Here only multipart/signed and single parts get their own body type, and any other
            // multipart gets a bare MIME_b with no parts. LumiSoft.Net has body classes for other
            // multiparts as well.
            if (entity is MultipartSigned)
                Body = new MIME_b_MultipartSigned(this);
            else if (entity is MimePart)
                Body = new MIME_b_SinglepartBase(this);
            else
                Body = new MIME_b(this);
        }

        public MIME_b Body { get; private set; }

        public MIME_h_ContentType ContentType { get; private set; }

        /// <summary>
        /// The entity as it stood in the message: headers, blank line and body, with CRLF line ends; each
        /// byte is one character (ISO-8859-1).
        /// </summary>
        public override string ToString()
        {
            FormatOptions options = FormatOptions.Default.Clone();
            options.NewLineFormat = NewLineFormat.Dos;
            using (MemoryStream ms = new MemoryStream())
            {
                _Entity.WriteTo(options, ms);
                return Encoding.GetEncoding(28591).GetString(ms.ToArray());
            }
        }
    }

    public class MIME_Message : MIME_Entity
    {
        private MIME_Message(MimeMessage message) : base(message.Body) { }

        public static MIME_Message ParseFromStream(Stream stream)
        {
            return new MIME_Message(MimeMessage.Load(stream));
        }
    }

    public class MIME_h_ContentType
    {
        private readonly ContentType _ContentType;

        internal MIME_h_ContentType(ContentType contentType)
        {
            _ContentType = contentType;
        }

        /// <summary>The name parameter.</summary>
        public string Param_Name { get { return _ContentType.Name; } }

        public string TypeWithSubtype { get { return _ContentType.MimeType; } }

        public MIME_h_ParameterCollection Parameters { get { return new MIME_h_ParameterCollection(_ContentType.Parameters); } }
    }

    public class MIME_h_ParameterCollection
    {
        private readonly ParameterList _Parameters;

        internal MIME_h_ParameterCollection(ParameterList parameters)
        {
            _Parameters = parameters;
        }

        /// <summary>The parameter's value, or null when there is none.</summary>
        public string this[string name]
        {
            get
            {
                string value;
                return _Parameters.TryGetValue(name, out value) ? value : null;
            }
        }
    }

    public class MIME_b
    {
        internal MIME_b(MIME_Entity entity)
        {
            Entity = entity;
        }

        public MIME_Entity Entity { get; private set; }
    }

    public class MIME_b_MultipartSigned : MIME_b
    {
        internal MIME_b_MultipartSigned(MIME_Entity entity) : base(entity) { }

        public IEnumerable<MIME_Entity> BodyParts
        {
            get
            {
                foreach (MimeEntity part in (Multipart)Entity._Entity)
                    yield return new MIME_Entity(part);
            }
        }
    }

    public class MIME_b_SinglepartBase : MIME_b
    {
        internal MIME_b_SinglepartBase(MIME_Entity entity) : base(entity) { }

        /// <summary>The body's bytes with its transfer encoding decoded.</summary>
        public byte[] Data
        {
            get
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    ((MimePart)Entity._Entity).Content.DecodeTo(ms);
                    return ms.ToArray();
                }
            }
        }
    }
}
