/*
 * Loads an RSS document from a URL and maps each item element to a FeedItem stamped with the
 * channel title and the given category, returning null when loading or mapping fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

using Garrador.Yawr.Entities;

namespace Garrador.Yawr.Rss
{
    public class RssParser : IFeedParser
    {
        public List<FeedItem> Parse(string url, FeedItemCategory category)
        {
            try
            {
                XDocument doc;
                // DTD declarations are ignored and no external resources are resolved while
                // reading.
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(url, settings))
                    doc = XDocument.Load(reader);
                if (doc.Elements().Count() == 0)
                    return null;

                // Single throws unless exactly one channel title exists; the catch below then
                // returns null.
                string source = doc.Descendants("channel")
                    .Elements("title")
                    .Select(ele => ele.Value)
                    .Single();

                List<FeedItem> items =
                        (from item in doc.Descendants("item")
                         select new FeedItem()
                         {
                             Title = item.Element("title").Value,
                             PubDate = item.Element("pubDate") != null && DateTime.TryParse(item.Element("pubDate").Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime pubDate) ? pubDate : (DateTime?)null,
                             Link = item.Element("link").Value,
                             Description = item.Element("description") != null ? item.Element("description").Value : "",
                             Guid = item.Element("guid") != null ? item.Element("guid").Value : item.Element("link").Value,
                             Source = source,
                             Category = category.ToString()
                         }).ToList();

                return items;
            }
            catch
            {                
                // Any exception, including an item missing its title or link, ends as null.
                return null;
            }
        }
    }
}
