/*
 * Tests the parsing pieces on their own. RssParser turns a feed into FeedItems of the chosen
 * category, and PLSHelper reads a PLS playlist from a url, a string or a file and can build one.
 * UriParser and the Exists extension check urls and links. Each reader is also given a missing or
 * broken source, for which the tests expect null, an empty string or filled-in defaults instead of
 * an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Garrador.Yawr.Buslogic;
using Garrador.Yawr.Entities;
using Garrador.Yawr.Pls;
using Garrador.Yawr.Rss;
using Xunit;
using UriParser = Garrador.Yawr.ShoutCast.UriParser;

namespace Garrador.Yawr.Tests
{
    public class PartsTests
    {
        [Fact]
        public void RssParser_gives_the_items_with_the_channel_title_as_source()
        {
            // STATIONS is the same enum value as Station, so the stored category text matches
            // Station's.
            List<FeedItem> items = new RssParser().Parse(Site.Url + "rock.xml", FeedItemCategory.STATIONS);

            Assert.Equal(new[] { "Rock FM", "Classic Rock" }, items.Select(i => i.Title));
            Assert.Equal(Site.Url + "rockfm.pls", items[0].Link);
            Assert.Equal("Rock FM radio", items[0].Description);
            Assert.Equal("Rock", items[0].Source);
            Assert.Equal(FeedItemCategory.Station.ToString(), items[0].Category);
            // With no guid element in the feed, Guid takes the link, and with no pubDate, PubDate
            // stays null.
            Assert.Equal(items[0].Link, items[0].Guid);
            Assert.Null(items[0].PubDate);
        }

        [Fact]
        public void RssParser_reads_optional_elements_and_gives_null_for_a_broken_or_missing_feed()
        {
            string url = Site.Write("dated.xml", "<rss><channel><title>T</title><item><title>A</title><link>http://a/</link>"
                                                 + "<guid>g1</guid><pubDate>Mon, 02 Jan 2006 15:04:05 GMT</pubDate></item>"
                                                 + "<item><title>B</title><link>http://b/</link><pubDate>Mon, 02 Jan 2006 10:04:05 EST</pubDate></item></channel></rss>");
            CultureInfo culture = CultureInfo.CurrentCulture;
            // th-TH uses the Thai Buddhist calendar, so this checks that pubDate is read the same
            // whatever the current culture is. The culture is put back right after the parse.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            List<FeedItem> items = new RssParser().Parse(url, FeedItemCategory.Genre);
            CultureInfo.CurrentCulture = culture;
            FeedItem item = items[0];
            Assert.Equal(new[] { "A", "B" }, items.Select(i => i.Title));
            Assert.Equal("g1", item.Guid);
            // An item without a description gets an empty string, not null.
            Assert.Equal("", item.Description);
            // The GMT date compares equal in UTC: 15:04:05 on 2 January 2006.
            Assert.Equal(new DateTime(2006, 1, 2, 15, 4, 5, DateTimeKind.Utc), item.PubDate.Value.ToUniversalTime());

            // An unclosed channel and an unreachable url both give null.
            Assert.Null(new RssParser().Parse(Site.Write("broken.xml", "<rss><channel><title>T</title>"), FeedItemCategory.Genre));
            Assert.Null(new RssParser().Parse(Site.Url + "missing.xml", FeedItemCategory.Genre));
        }

        [Fact]
        public void PLSHelper_reads_a_playlist_from_a_url_a_string_and_a_file_and_builds_one()
        {
            PLSHelper helper = new PLSHelper();
            List<FeedItem> items = helper.GetFeedItemsFormPlaylist(Site.Url + "rockfm.pls", Site.Tmp());
            // Each playlist entry becomes a FeedItem of category Url, in playlist order.
            Assert.Equal(new[] { Site.Url + "rockfm", Site.Url + "rockfm2" }, items.Select(i => i.Link));
            Assert.Equal(new[] { "(1) rockfm", "(2) rockfm2" }, items.Select(i => i.Title));
            Assert.Equal(FeedItemCategory.Url.ToString(), items[0].Category);

            string pls = helper.GetPlsStringFromPlaylist(Site.Url + "rockfm.pls", Site.Tmp());
            // Text from GetPlsStringFromPlaylist parses back to the same links, so the two calls
            // round-trip.
            Assert.Equal(items.Select(i => i.Link), helper.GetFeedItemsFormPlaylist(pls).Select(i => i.Link));

            string mixed = Site.Write("Mixed.pls", "[playlist]\nNumberOfEntries=2\nFile1=http://a/Streams/RockFM\nTitle1=Profile FM\n"
                                                   + "Length1=-1\nFile2=http://a/Streams/Jazz\nTitle2=Jazz\nLength2=-1\nVersion=2\n");
            items = helper.GetFeedItemsFormPlaylist(mixed, Site.Tmp());
            // Links keep their mixed case, and titles come from the playlist's Title entries.
            Assert.Equal(new[] { "http://a/Streams/RockFM", "http://a/Streams/Jazz" }, items.Select(i => i.Link));
            Assert.Equal(new[] { "Profile FM", "Jazz" }, items.Select(i => i.Title));
            pls = helper.GetPlsStringFromPlaylist(mixed, Site.Tmp());
            Assert.Equal(items.Select(i => i.Link), helper.GetFeedItemsFormPlaylist(pls).Select(i => i.Link));

            // Loading a file Uri fills Count, Version and Lengths from the playlist's entries.
            helper.LoadPlaylist(new Uri(Path.Combine(Site.Dir, "rockfm.pls")));
            Assert.Equal(2, helper.Count);
            Assert.Equal(2, helper.Version);
            Assert.Equal(new[] { "-1", "-1" }, helper.Lengths);

            helper.ClearPlaylist();
            // Add appends one entry after ClearPlaylist has emptied the lists.
            helper.Add("A", "http://a/", "-1");
            Assert.Equal(1, helper.Count);
            Assert.Equal(new[] { "http://a/" }, helper.Locations);
            helper.ClearPlaylist();
            Assert.Equal(0, helper.Count);
            Assert.Empty(helper.Titles);
        }

        [Fact]
        public void PLSHelper_gives_nothing_for_an_unreachable_playlist_and_fills_in_what_a_playlist_lacks()
        {
            PLSHelper helper = new PLSHelper();
            Assert.Null(helper.GetFeedItemsFormPlaylist(Site.Url + "missing.pls", Site.Tmp()));
            // An unreachable playlist gives null items and an empty PLS string, and empty text
            // gives null.
            Assert.Equal(string.Empty, helper.GetPlsStringFromPlaylist(Site.Url + "missing.pls", Site.Tmp()));
            Assert.Null(helper.GetFeedItemsFormPlaylist(string.Empty));

            // NumberOfEntries says 3 but only File1 is present. Count is 1, the missing title
            // becomes Empty, and the missing Version line gives 0.
            helper.LoadPlaylist("[playlist]\nNumberOfEntries=3\nFile1=http://a/\n");
            Assert.Equal(1, helper.Count);
            Assert.Equal(new[] { "Empty" }, helper.Titles);
            Assert.Equal(0, helper.Version);
        }

        [Fact]
        public void UriParser_and_Exists()
        {
            Uri uri;
            Assert.True(UriParser.Parse("http://localhost/a.pls", out uri));
            Assert.Equal("/a.pls", uri.AbsolutePath);
            // A text that is no url gives false and leaves the out value null.
            Assert.False(UriParser.Parse("no url", out uri));
            Assert.Null(uri);

            List<FeedItem> list = new List<FeedItem> { new FeedItem { Link = "http://a/B" } };
            // Exists matches links regardless of case.
            Assert.True(list.Exists(new FeedItem { Link = "HTTP://A/b" }));
            Assert.False(list.Exists(new FeedItem { Link = "http://a/c" }));
        }
    }
}
