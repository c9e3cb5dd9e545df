/*
 * Describes a source of messages: its type, id, caption, feed URL, default flag and optional image
 * bytes, all serialized as a data contract. The Image property decodes the bytes into a Bitmap on
 * first read and caches the result. Two sources are equal when they have the same exact runtime
 * type, Id and MessageType. The file also declares the LanralinRssResultKind enum.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;

namespace Lanralin.Message
{
    [DataContract(Namespace = "")]
    public class LanralinMessageSource
    {
        public LanralinMessageSource()
        {
        }

        public LanralinMessageSource(LanralinMessageType mtype, int id, string caption)
             : this(mtype, id, caption, null, false, null)
        {
        }

        public LanralinMessageSource(LanralinMessageType mtype, int id, string caption,  string feedUrl, bool isDefault,
            byte[] imageData)
        {
            Id = id;
            MessageType = mtype;

            // An empty caption falls back to the id's text, so id 7 gets the caption "7".
            Caption = !string.IsNullOrEmpty(caption) ? caption : Id.ToString();
            Url = feedUrl;
            IsDefault = isDefault;
            ImageData = imageData;
        }

        [DataMember]
        public int Id { get; protected set; }

        [DataMember]
        public LanralinMessageType MessageType { get; set; }

        [DataMember]
        public string Caption { get; set; }

        [DataMember]
        public string Url { get; set; }

        [DataMember]
        public bool IsDefault { get; set; }

        [DataMember]
        public byte[] ImageData { get; set; }

        public Image m_Image;

        public Image Image
        {
            get
            {
                if (ImageData == null) return null;

                // Decodes only once; if ImageData is replaced later, the cached image is not
                // rebuilt. A failed decode is swallowed and leaves the field null, so the next
                // read tries again.
                if ( m_Image == null)
                {
                    using (var ms = new MemoryStream(ImageData))
                    {
                        try
                        {
                            // Image.FromStream needs its stream to stay open, so the result is
                            // copied into a new Bitmap that can outlive the disposed MemoryStream.
                            m_Image = new Bitmap(Image.FromStream(ms));

                        }
                        catch (Exception)
                        {


                        }
                      
                    }
                }

                return m_Image;
            }
        }
        #region Member(s) Override

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            //check for the same exact type and not deriving
            if (GetType() != obj.GetType())
                return false;

            var src = obj as LanralinMessageSource;

            if (Id != src.Id) return false;

            if (MessageType != src.MessageType)
                return false;

            return true;

        }

        /// <summary>
        /// Hashes only Id, which stays consistent with Equals because equal sources always share an
        /// Id.
        /// </summary>
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public override string ToString()
        {
            return Caption;
        }
        #endregion Member(s) Override
    }
    [DataContract(Namespace = "")]
    public enum LanralinRssResultKind
    {
        [EnumMember]
        All,
        [EnumMember]
        Part,
        [EnumMember]
        Updates
    }
}
