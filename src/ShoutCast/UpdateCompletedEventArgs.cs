/*
 * Reports the end of an asynchronous update with its feed items, plus the AsyncCompletedEventArgs
 * error, cancellation flag and user state.
 */
using System;
using System.Collections.Generic;
using Garrador.Yawr.Entities;
using System.ComponentModel;

namespace Garrador.Yawr.ShoutCast
{
    public class UpdateCompletedEventArgs : AsyncCompletedEventArgs
    {
        private List<FeedItem> feedListValue = new List<FeedItem>();

        public UpdateCompletedEventArgs(List<FeedItem> feedList, Exception e, bool canceled, object state)
            : base(e, canceled, state)
        {
            // This replaces the initializer's empty list, so a null argument gives a null
            // FeedList.
            this.feedListValue = feedList;
        }

        public List<FeedItem> FeedList
        {
            get { return this.feedListValue; }
        }

    }
}
