/*
 * Builds a throwaway ShoutCast-style directory for tests. The static constructor picks a free
 * loopback port, writes a genre feed, two station feeds, three playlists and one stream file into
 * a unique temp folder, then serves that folder over HTTP on a background thread. Write returns
 * the URL of each file it stores, so tests can add pages later. NewDatabase makes an empty SQL CE
 * file with the schema applied, and FilledDatabase loads it from the served feeds through the
 * online and database managers.
 */
using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Garrador.Yawr.Buslogic;
using Garrador.Yawr.Entities;

namespace Garrador.Yawr.Tests
{
    /// <summary>
    /// A small ShoutCast directory (genre feed, station feeds, playlists, streams) in a temp folder,
    /// served on localhost with icy headers, and new databases made from the schema.
    /// </summary>
    public static class Site
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "yawr" + Guid.NewGuid().ToString("N"));
        public static readonly string Url;

        static Site()
        {
            // Port 0 lets the OS choose a free port. The socket is stopped at once so HttpListener
            // can bind that same port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = "http://localhost:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();

            Directory.CreateDirectory(Dir);
            Write("genres.xml", Feed("ShoutCast Genres", Item("Rock", "rock.xml"), Item("Jazz", "jazz.xml")));
            Write("rock.xml", Feed("Rock", Item("Rock FM", "rockfm.pls"), Item("Classic Rock", "classic.pls")));
            Write("jazz.xml", Feed("Jazz", Item("Smooth Jazz", "smooth.pls")));
            Write("rockfm.pls", Pls("rockfm", "rockfm2"));
            Write("classic.pls", Pls("classic"));
            Write("smooth.pls", Pls("smooth"));
            Write("rockfm", "a stream");

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    // The request path maps straight onto a file in Dir, so /rock.xml is served
                    // from Dir/rock.xml. A name with no file, such as the rockfm2 playlist entry,
                    // gets 404.
                    string file = Path.Combine(Dir, context.Request.Url.AbsolutePath.TrimStart('/'));
                    try
                    {
                        if (File.Exists(file))
                        {
                            byte[] body = File.ReadAllBytes(file);
                            // The icy headers go on every served file, feeds included.
                            context.Response.AddHeader("icy-name", "Yawr Test Radio");
                            context.Response.AddHeader("icy-br", "128");
                            // The length is set before the body is written, because the response
                            // headers are sent when output starts.
                            context.Response.ContentLength64 = body.Length;
                            context.Response.OutputStream.Write(body, 0, body.Length);
                        }
                        else
                            context.Response.StatusCode = 404;
                        // Closing also sends the 404 responses, which have no body.
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        // A client may hang up early (the player does once it has a stream's headers); serve the next one.
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public static string Tmp()
        {
            // Only a unique path is returned; no file is created.
            return Path.Combine(Dir, Guid.NewGuid().ToString("N") + ".tmp");
        }

        public static string Write(string name, string text)
        {
            File.WriteAllText(Path.Combine(Dir, name), text);
            return Url + name;
        }

        public static string NewDatabase()
        {
            // Each call makes a separate .sdf file, so tests never share data.
            string connectionString = "Data Source=" + Path.Combine(Dir, Guid.NewGuid().ToString("N") + ".sdf");
            new SqlCeEngine(connectionString).CreateDatabase();
            // FeedItem.sql is read from the app base directory, so it has to be copied to the test
            // output.
            using (FeedItemDb db = new FeedItemDb(connectionString))
                db.ExecuteCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FeedItem.sql")));
            return connectionString;
        }

        /// <summary>
        /// A new database holding the genres and Rock's stations, stored as the program does.
        /// </summary>
        public static DatabaseBuslogicManager FilledDatabase()
        {
            DatabaseBuslogicManager manager = new DatabaseBuslogicManager(NewDatabase());
            OnlineBuslogicManager online = new OnlineBuslogicManager();
            manager.UpdateGenreList(online.GetGenreList(Url + "genres.xml"));
            // Only Rock's station feed is fetched, so Jazz's stations are never read here.
            manager.UpdateStationList(online.GetStationList("Rock", Url + "rock.xml"), "Rock", Tmp(), null);
            return manager;
        }

        private static string Feed(string title, params string[] items)
        {
            // Titles are inserted unescaped, so they must not contain XML special characters.
            return "<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>" + title + "</title>" + string.Concat(items) + "</channel></rss>";
        }

        private static string Item(string title, string link)
        {
            // The link is absolute, so following it fetches from this server.
            return "<item><title>" + title + "</title><link>" + Url + link + "</link><description>" + title + " radio</description></item>";
        }

        private static string Pls(params string[] streams)
        {
            // For example, Pls("rockfm", "rockfm2") gives NumberOfEntries=2, File1=<Url>rockfm,
            // Title1=(1) rockfm, Length1=-1, the same three lines for entry 2, and then Version=2.
            string pls = "[playlist]\nNumberOfEntries=" + streams.Length + "\n";
            for (int i = 0; i < streams.Length; i++)
                pls += string.Format("File{0}={1}{2}\nTitle{0}=({0}) {2}\nLength{0}=-1\n", i + 1, Url, streams[i]);
            return pls + "Version=2\n";
        }
    }
}
