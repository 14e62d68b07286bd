/*
 * Gathers image attachments for chat messages and turns them into bytes plus a media type such as
 * "image/png". Images, raw bytes, files on disk and base64 data URLs all become an Attachment.
 * Each Attachment takes its media type from the extension of its name, so every name must end in
 * an extension. GetEncodedStatement turns an attachment back into a data URL.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

namespace LLMAccess.API
{
    public class AttachmentCollection : Collection<Attachment>
    {
        static int mUnamedCount = 1;

        /// <summary>
        /// The format sets only the saved bytes. The media type still comes from the extension in
        /// name, so the two should agree.
        /// </summary>
        public Attachment Add(string name, System.Drawing.Image image, System.Drawing.Imaging.ImageFormat format)
        {
            var ms = new System.IO.MemoryStream();
            image.Save(ms, format);
            return Add(name, ms.ToArray());
        }

        /// <summary>
        /// Saves in the image's own RawFormat, so the bytes keep their loaded encoding.
        /// </summary>
        public Attachment Add(string name, System.Drawing.Image image)
        {
            var ms = new System.IO.MemoryStream();
            image.Save(ms, image.RawFormat);
            return Add(name, ms.ToArray());
        }

        public Attachment Add(string name, byte[] data)
        {
            var attach = new Attachment(name, data);
            base.Add(attach);
            return attach;
        }

        public Attachment Add(string fileName)
        {
            var attach = new Attachment(fileName);
            this.Add(attach);
            return attach;
        }

        public Attachment AddByEncodedUrl(string url)
        {
            var attach = Attachment.FromUrl(url);
            base.Add(attach);
            return attach;
        }
    }

    public class Attachment
    {
        /// <summary>
        /// Shared by every FromUrl call. Interlocked.Increment returns the new value, so the first
        /// generated name uses 2.
        /// </summary>
        static int mUnamedCount = 1;

        /// <summary>
        /// Returns the text after the last '/', or "" when there is none. Any '.' that follows
        /// stays in place.
        /// </summary>
        private static string GetExtension(string source)
        {
            string ext = "";

            int slash = source.LastIndexOf("/");

            if(slash >= 0)
                ext = source.Substring(slash+1);

            return ext;
        }

        /// <summary>
        /// Expects the form "data:&lt;type&gt;;&lt;encoding&gt;,&lt;payload&gt;". After "data:" is
        /// cut off, parts[0] holds the media type and parts[1] holds the encoding and payload,
        /// which are split again at ','. The payload after the first comma is base64-decoded.
        /// </summary>
        public static Attachment FromUrl(string url)
        {
            if(!url.StartsWith("data:"))
                throw new ArgumentException("Invalid format for url, must start with data:");

            int id = Interlocked.Increment(ref mUnamedCount);
            var parts = url.Substring(5).Split(";");

            var imgParts = parts[1].Split(",");

            string ext1 = GetExtension( parts[1]);

            if(ext1.Length > 0 && ext1[0]=='.')
                ext1 = ext1.Substring(1);

            string ext2 = GetExtension(parts[0]);

            if(ext2.Length> 0 && ext2[0]=='.')
                ext2 = ext2.Substring(1);

            // The final name ends with "." plus the text after the slash in the media type. For
            // example, "image/png" ends the name in ".png", and the constructor then derives
            // DataClass "image/png" from it.
            string name = $"img{id}.{ext1}";

            name = name.Replace("jpg", "jpeg");

            return new Attachment($"{name}.{ext2}",Convert.FromBase64String(imgParts[1]));

        }

        /// <summary>
        /// Path.GetExtension returns "" for a name without an extension, and Substring(1) then
        /// throws. The extension is lower-cased, so "a.PNG" gives "image/png".
        /// </summary>
        public Attachment(string name, byte[] data)
        {
            Name = name;
            Data = data;
            DataClass = "image/" + System.IO.Path.GetExtension(name).Substring(1).ToLower();

            FixDataClass();
        }

        public Attachment(string fileName)
        {
            Name = System.IO.Path.GetFileName(fileName);
            Data = System.IO.File.ReadAllBytes(fileName);
            DataClass = "image/" + System.IO.Path.GetExtension(fileName).Substring(1).ToLower();

            FixDataClass();
        }

        /// <summary>
        /// Turns a trailing "jpg" into "jpeg", so "image/jpg" becomes "image/jpeg".
        /// </summary>
        private void FixDataClass()
        {
            if (DataClass != null)
            {
                if (DataClass.ToLower().EndsWith("jpg")) DataClass = DataClass.Substring(0, DataClass.Length - 3) + "jpeg";
            }
        }

        public string DataClass { get; set; }
        /// <summary>
        /// The part before the first '/', for example "image" for "image/png". When there is no
        /// slash, it returns the whole DataClass.
        /// </summary>
        public string ImageType
        {
            get
            {
                if(DataClass.Contains("/"))
                {
                    return DataClass.Substring(0, DataClass.IndexOf("/"));
                }
                else
                    return DataClass;
            }
        }
        public string Name { get; set; }
        public byte[] Data { get; set; }

        public string GetEncodedStatement()
        {
            return "data:" + DataClass + ";base64," + Convert.ToBase64String(Data);
        }
    }
}
