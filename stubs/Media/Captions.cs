// Stand-in of the media framework's timed text: caption regions and elements, their style, and the TTML reader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using Microsoft.SilverlightMediaFramework.Core.Accessibility.Captions;
using Microsoft.SilverlightMediaFramework.Core.Media;

namespace Microsoft.SilverlightMediaFramework.Core.Accessibility.Captions
{
    public enum TimedTextElementType
    {
        Container,
        Region
    }

    public enum LengthUnit
    {
        Pixel,
        Percent,
        Unit,
        Percentage
    }

    /// <summary>
    /// Only After is defined in this stub, while TTML's displayAlign also allows before and center.
    /// </summary>
    public enum DisplayAlign
    {
        After
    }

    public class Length
    {
        public LengthUnit Unit { get; set; }
        public double Value { get; set; }
    }

    public class Origin
    {
        public Length Left { get; set; }
        public Length Top { get; set; }
    }

    public class Extent
    {
        public Length Height { get; set; }
        public Length Width { get; set; }
    }

    public class TimedTextStyle
    {
        public Length FontSize { get; set; }
        public Color BackgroundColor { get; set; }
        public Color Color { get; set; }
        public TextAlignment TextAlign { get; set; }
        public DisplayAlign DisplayAlign { get; set; }
        public FontFamily FontFamily { get; set; }
        public Origin Origin { get; set; }
        public Extent Extent { get; set; }
    }

    public class TimedTextElement : MediaMarker
    {
        public TimedTextElementType CaptionElementType { get; set; }
        public TimedTextStyle Style { get; set; }
        public MediaMarkerCollection<TimedTextElement> Children { get; } = new MediaMarkerCollection<TimedTextElement>();
    }

    public class CaptionElement : TimedTextElement
    {
    }

    public class CaptionRegion : TimedTextElement
    {
        // What a viewer reads: the region's own content, else its elements' content, one per line.
        internal string Text => Content as string ?? string.Join("\n", Children.Select(c => c.Content));
    }
}

namespace Microsoft.SilverlightMediaFramework.Plugins.TimedText
{
    // Reads each TTML <p begin end|dur> into a caption region holding one element with the paragraph's text.
    public class TimedTextMarkerParser
    {
        /// <summary>
        /// Each paragraph becomes its own unstyled region in this stub; the framework's TTML reader
        /// also applies the document's region and style definitions.
        /// </summary>
        public IEnumerable<MediaMarker> ParseMarkerCollection(XDocument markerXml, TimeSpan timeOffset, TimeSpan defaultEndTime)
        {
            var regions = new List<MediaMarker>();
            foreach (var p in markerXml.Descendants().Where(e => e.Name.LocalName == "p"))
            {
                TimeSpan begin = Time((string)p.Attribute("begin")) ?? TimeSpan.Zero;
                TimeSpan end = Time((string)p.Attribute("end")) ?? begin + Time((string)p.Attribute("dur")) ?? defaultEndTime;
                if (end != TimeSpan.MaxValue)
                {
                    end += timeOffset;
                }
                begin += timeOffset;
                string text = string.Concat(p.Nodes().Select(n => n is XElement e
                    ? (e.Name.LocalName == "br" ? "\n" : e.Value)
                    : Regex.Replace((n as XText)?.Value ?? "", @"\s+", " ")));
                text = Regex.Replace(text, @" *\n *", "\n").Trim();
                var region = new CaptionRegion { CaptionElementType = TimedTextElementType.Region, Begin = begin, End = end, Content = text };
                region.Children.Add(new CaptionElement { CaptionElementType = TimedTextElementType.Container, Begin = begin, End = end, Content = text });
                regions.Add(region);
            }
            return regions;
        }

        // Clock times (00:00:01.500) or offsets with a unit (1.5s, 1500ms, 2m, 1h).
        private static TimeSpan? Time(string value)
        {
            if (value == null)
            {
                return null;
            }
            var m = Regex.Match(value.Trim(), @"^([\d.]+)(h|ms|m|s)$");
            if (!m.Success)
            {
                return TimeSpan.Parse(value, CultureInfo.InvariantCulture);
            }
            double n = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            string unit = m.Groups[2].Value;
            return TimeSpan.FromSeconds(n * (unit == "h" ? 3600 : unit == "m" ? 60 : unit == "s" ? 1 : 0.001));
        }
    }
}
