/*
 * Parses PLS playlist text into parallel arrays of locations, titles and lengths, and turns those
 * entries into FeedItem lists. LoadPlaylist first stores the raw text. It then reads
 * NumberOfEntries and Version with CreateProperty. Finally, CreatePlaylist caps the count and
 * fills the three arrays through CreateProperties, so index i in each array describes the same
 * entry. The feed-item methods either download a playlist to a temporary file with DownloadFile or
 * take the text directly; they then parse it in a fresh PLSHelper and map each entry's title and
 * location to a FeedItem.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Garrador.Yawr.Entities;


namespace Garrador.Yawr.Pls
{
    public class PLSHelper
    {
        #region Private Fields

        /// <summary>
        /// Raw playlist text that every Regex.Split in the parsing methods works on; LoadPlaylist
        /// sets it and ClearPlaylist empties it.
        /// </summary>
        private string pls;
        /// <summary>
        /// Number of entries; the three arrays are built with this length, and CreatePlaylist
        /// lowers it to the number of File lines when the header claims more.
        /// </summary>
        private int count;
        private string[] locations;
        private string[] titles;
        private string[] lengths;
        private int version;

        #endregion

        #region Public Properties

        public int Count
        {
            get { return count; }
        }


        public string[] Locations
        {
            get { return locations; }
        }


        public string[] Titles
        {
            get { return titles; }
        }


        public string[] Lengths
        {
            get { return lengths; }
        }


        public int Version
        {
            get { return version; }
        }

        #endregion

        #region Private Methods


        /// <summary>
        /// Resets to an empty playlist with version 2. Add needs the arrays created here or by
        /// LoadPlaylist, since on a new instance they are null and AddEntry would fail reading
        /// their Length.
        /// </summary>
        public void ClearPlaylist()
        {
            locations = new string[] { };
            titles = new string[] { };
            lengths = new string[] { };
            version = 2;
            pls = string.Empty;
            count = 0;
        }


        /// <summary>
        /// Appends one value to each parallel array so titles, locations and lengths stay aligned
        /// by index, and bumps the count to match.
        /// </summary>
        public void Add(string title, string location, string length)
        {
            AddEntry(title, ref titles);
            AddEntry(location, ref locations);
            AddEntry(length, ref lengths);
            count++;
        }


        /// <summary>
        /// Grows the array by copying into a new one a slot longer, so each call costs time in
        /// proportion to the current size; the ref parameter replaces the caller's field with the
        /// new array.
        /// </summary>
        private void AddEntry(string entry, ref string[] entries)
        {
            var newEntry = new string[entries.Length + 1];
            entries.CopyTo(newEntry, 0);
            newEntry[entries.Length] = entry;
            entries = newEntry;
        }

        public void LoadPlaylist(Uri location)
        {
            // LocalPath turns the file Uri into a file-system path for the reader.
            using (var sr = new StreamReader(location.LocalPath))
            {
                pls = sr.ReadToEnd();
            }

            // Offset 1 takes the text after the first line starting with the key; a missing or
            // non-numeric value gives 0.
            CreateProperty("NumberOfEntries=", 1, 0, out count);
            CreateProperty("Version=", 1, 0, out version);

            CreatePlaylist();
        }

        public void LoadPlaylist(string plsString)
        {
            pls = plsString;
             

            CreateProperty("NumberOfEntries=", 1, 0, out count);
            CreateProperty("Version=", 1, 0, out version);

            CreatePlaylist();
        }


        private void CreatePlaylist()
        {
            // Splitting on lines that start with File yields one more piece than there are
            // matches, so this counts File lines. For example, NumberOfEntries=5 with three File
            // lines gives four pieces, so three entries, and the count drops to 3.
            var entries = Regex.Split(pls, "^File", RegexOptions.IgnoreCase | RegexOptions.Multiline).Length - 1;
            if (count > entries)
                count = entries;

            CreateProperties("File", out locations);
            CreateProperties("Title", out titles);
            CreateProperties("Length", out lengths);
        }

        /// <summary>
        /// Reads an integer that follows the first line beginning with name by scanning the piece
        /// after the match for leading digits and parsing them. For "NumberOfEntries=3\nVersion=2"
        /// the piece is "3\nVersion=2", the digit run is 1 long, and the result is 3. When the key
        /// is absent or has no digits, or parsing throws, the result is 0.
        /// </summary>
        private void CreateProperty(string name, int offset, int startIndex, out int property)
        {
            try
            {
                var split = Regex.Split(pls, "^" + name, RegexOptions.IgnoreCase | RegexOptions.Multiline);

                if (split.Length > 1)
                {
                    var data = split[offset];
                    var length = IndexOfNonNumber(data);

                    property = int.Parse(split[offset].Substring(startIndex, length));
                }
                else property = 0;
            }
            catch
            {
                property = 0;
            }
        }


        /// <summary>
        /// Returns the length of the leading run of characters char.IsNumber accepts, or the whole
        /// length when every character qualifies; 0 means the text does not start with a digit.
        /// </summary>
        private int IndexOfNonNumber(string buffer)
        {
            for (int i = 0; i < buffer.Length; i++)
                if (!char.IsNumber(buffer[i]))
                    return i;
            return buffer.Length;
        }

        /// <summary>
        /// Builds count values for a key such as File or Title. For each position it takes the
        /// piece after the (i+1)-th line starting with the key, drops its "n=" prefix and cuts at
        /// the first newline. Positions beyond the matching lines get the text "Empty".
        /// </summary>
        private void CreateProperties(string name, out string[] property)
        {
            property = new string[count];

            var split = Regex.Split(pls, "^" + name, RegexOptions.IgnoreCase | RegexOptions.Multiline);

            if (split.Length > 1)
            {
                for (int i = 0; i < count; i++)
                {
                    if (i + 1 >= split.Length)
                    {
                        property[i] = "Empty";
                        continue;
                    }

                    var data = split[i + 1];

                    data = data.Remove(0, string.Format("{0}=", i + 1).Length);

                    // The last line of the text has no newline, so in that case the rest of the
                    // piece is kept.
                    if (data.Contains("\n"))
                        data = data.Substring(0, data.IndexOf("\n"));

                    property[i] = data;
                }
            }
            else if (split.Length == 1)
            {
                // With no line for this key, every position gets "Empty" so callers can index all
                // count entries.
                for (int i = 0; i < count; i++)
                    property[i] = "Empty";
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Downloads the playlist to tempFilePath and parses it in a separate PLSHelper, leaving
        /// this instance's fields untouched; returns null when the download fails. tempFilePath
        /// must be an absolute path, since new Uri rejects a relative one.
        /// </summary>
        public List<FeedItem> GetFeedItemsFormPlaylist(string plsUrl, string tempFilePath)
        {
            if (DownloadFile(plsUrl, tempFilePath))
            {
                var pls = new PLSHelper();

                pls.LoadPlaylist(new Uri(tempFilePath));

                var feedItems = new List<FeedItem>();

                for (int i = 0; i < pls.Count; i++)
                {
                    // Length values are parsed but not carried into the item, and every item gets
                    // the Main category.
                    feedItems.Add(new FeedItem()
                    {
                        Title = pls.Titles[i],
                        Link = pls.Locations[i],
                        Category = FeedItemCategory.Main.ToString()
                    });
                }

                return feedItems;
            }
            else
                return null;
        }


        /// <summary>
        /// Returns the downloaded playlist text, or an empty string when the download fails; the
        /// temporary file stays on disk afterwards.
        /// </summary>
        public string GetPlsStringFromPlaylist(string plsUrl, string tempFilePath)
        {
            string plsString;
            if (DownloadFile(plsUrl, tempFilePath))
            {
           
                using (var sr = new StreamReader(tempFilePath))
                {
                    plsString = sr.ReadToEnd();
                }

              
            }
            else
            {
                return string.Empty;
            }

            return plsString;
        }


        /// <summary>
        /// Same mapping as the download overload but on text already in hand; null or empty text
        /// returns null rather than an empty list.
        /// </summary>
        public List<FeedItem> GetFeedItemsFormPlaylist(string plsString)
        {
            if (!string.IsNullOrEmpty(plsString))
            {
                var pls = new PLSHelper();

                pls.LoadPlaylist(plsString);

                var feedItems = new List<FeedItem>();

                for (int i = 0; i < pls.Count; i++)
                {
                    feedItems.Add(new FeedItem()
                    {
                        Title = pls.Titles[i],
                        Link = pls.Locations[i],
                        Category = FeedItemCategory.Main.ToString()
                    });
                }

                return feedItems;
            }
            else
            {
                return null;

            }
        }

        /// <summary>
        /// Any exception in the request, the response or the file writing yields false, and the
        /// finally block closes whatever was opened before that result reaches the caller.
        /// </summary>
        private static bool DownloadFile(String remoteFilename, String localFilename)
        {
            // Function will return true if the file was downloaded.
            // Otherwise it will return false.

            // Function will store the file as it was retrieved from the remote web server.

            int bytesProcessed = 0;
            Stream remoteStream = null;
            Stream localStream = null;
            WebResponse response = null;

            try
            {
                // Open a connection to the remote server.
                WebRequest request = WebRequest.Create(remoteFilename);
                if (request != null)
                {
                    response = request.GetResponse();
                    if (response != null)
                    {
                        // Now we download the file.
                        remoteStream = response.GetResponseStream();
                        // File.Create overwrites an existing file at this path.
                        localStream = File.Create(localFilename);

                        // To avoid using too much memory, we'll store chunks of the file.
                        // Each chunk will be 1 kilobyte at a time.
                        byte[] buffer = new byte[1024];

                        int bytesRead;

                        // Keep track of what has been processed.
                        do
                        {
                            // Read a chunk from the remote server.
                            bytesRead = remoteStream.Read(buffer, 0, buffer.Length);
                            // Store that chunk into the local file.
                            localStream.Write(buffer, 0, bytesRead);

                            // Increases the bytes done..
                            bytesProcessed += bytesRead;

                            // The download stops once there's nothing left.
                        } while (bytesRead > 0);

                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Closes the connection.
                if (response != null) response.Close();
                if (remoteStream != null) remoteStream.Close();
                if (localStream != null) localStream.Close();
            }

            return true;
        }
        #endregion
    }
}
