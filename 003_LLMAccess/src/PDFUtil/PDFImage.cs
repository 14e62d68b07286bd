/*
 * A named image and collection types for parser output. In PDFParser each extracted picture
 * becomes a PDFImage, and each PDFTable string is meant to hold one HTML table.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;

namespace LLMAccess.PDFUtil
{
    public class PDFImage
    {
        public PDFImage(string name, Image imagePNG)
        {
            Name = name;
            Image = imagePNG;
        }

        public string Name { get; private set; }
        public Image Image { get; private set; }
    }


    public class PDFImageCollection : Collection<PDFImage>
    {
        public PDFImageCollection()
            : base()
        {
        }
    }

    public class PDFTable : Collection<String>
    {
        public PDFTable()
            : base()
        {
        }
    }
}
