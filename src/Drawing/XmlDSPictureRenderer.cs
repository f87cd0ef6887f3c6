/*
 * Writes a held XmlDocument to disk in one of two ways. SavePicture writes the XML itself. SavePNG
 * lays the document out as indented text and paints it black on white, one text line per row. The
 * PNG is sized to the widest line and the line count, plus a margin on every side.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using SkiaSharp;

namespace DSLibrary.Drawing
{
    /// <summary>
    /// Writes a signed document out, as XML or as a picture of its text.
    /// </summary>
    public class XmlDSPictureRenderer
    {
        private const float FontSize = 14f;
        private const float Margin = 10f;

        private readonly XmlDocument xmlDoc;

        public XmlDSPictureRenderer(XmlDocument xmlDoc)
        {
            this.xmlDoc = xmlDoc;
        }

        public void SavePicture(string path, PictureType type)
        {
            switch (type)
            {
                case PictureType.Normal:
                    xmlDoc.Save(path);
                    break;
            }
        }

        public void SavePNG(string path)
        {
            // the document as indented text, one line of the picture each
            StringBuilder text = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
            {
                xmlDoc.Save(writer);
            }
            // Removing CR makes CRLF and LF line ends split alike; otherwise each line would keep
            // a trailing CR that is measured and drawn. Split always yields at least one element,
            // so Max below never sees an empty sequence.
            string[] lines = text.ToString().Replace("\r", "").Split('\n');

            using (SKFont font = new SKFont(SKTypeface.FromFamilyName("monospace"), FontSize))
            using (SKPaint paint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
            {
                float lineHeight = font.Spacing;
                // Example: a widest line measuring 300.4 gives 300.4 + 20 = 320.4, rounded up to
                // 321 so the text isn't clipped.
                int width = (int)Math.Ceiling(lines.Max(line => font.MeasureText(line)) + 2 * Margin);
                // Example: 3 lines at a spacing of 16.4 give 49.2 + 20 = 69.2, rounded up to 70.
                int height = (int)Math.Ceiling(lines.Length * lineHeight + 2 * Margin);

                using (SKBitmap bitmap = new SKBitmap(width, height))
                using (SKCanvas canvas = new SKCanvas(bitmap))
                {
                    canvas.Clear(SKColors.White);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        // The y value is the baseline. It is the bottom of row i, raised by Skia's
                        // descent, which is positive below the baseline, so descenders stay inside
                        // their row.
                        canvas.DrawText(lines[i], Margin, Margin + (i + 1) * lineHeight - font.Metrics.Descent, font, paint);
                    }

                    using (SKData png = bitmap.Encode(SKEncodedImageFormat.Png, 100))
                    using (FileStream output = File.Create(path))
                    {
                        png.SaveTo(output);
                    }
                }
            }
        }
    }
}
