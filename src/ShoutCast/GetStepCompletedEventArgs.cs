/*
 * Carries the result of one asynchronous step: the feed items gathered, the category state
 * reached, and the genre URL and genre being worked on. It also holds the error, cancellation flag
 * and user state kept by AsyncCompletedEventArgs.
 */
using System;
using System.Collections.Generic;
using Garrador.Yawr.Entities;
using System.ComponentModel;

namespace Garrador.Yawr.ShoutCast
{
    public class GetStepCompletedEventArgs : AsyncCompletedEventArgs
    {
        private FeedItemCategory currentStateValue;
        private List<FeedItem> feedListValue = new List<FeedItem>();
        private string currentGenreUrlValue = string.Empty;
        private string genreValue = string.Empty;

        public GetStepCompletedEventArgs(List<FeedItem> feedList, FeedItemCategory currentState,
                                         string currentGenreUrl, string genre, Exception e, bool canceled, object state)
            : base(e, canceled, state)
        {
            // This replaces the empty list set by the field initializer, so FeedList returns
            // whatever reference the caller passed, including null.
            this.feedListValue = feedList;
            this.currentStateValue = currentState;
            this.currentGenreUrlValue = currentGenreUrl;
            this.genreValue = genre;
        }

        public List<FeedItem> FeedList
        {
            get { return this.feedListValue; }
        }

        public FeedItemCategory CurrentState { get { return currentStateValue; } }

        public string CurrentGenreUrl
        {
            get { return this.currentGenreUrlValue; }
        }

        public string Genre
        {
            get { return this.genreValue; }
        }

    }
}
