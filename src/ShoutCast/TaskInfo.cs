/*
 * Pairs a base Uri with a FeedItemCategory as public mutable fields, so a holder can pass or
 * change both together.
 */
using System;
using Garrador.Yawr.Entities;

namespace Garrador.Yawr.ShoutCast
{
    public class TaskInfo
    {
        public Uri ShoutCastBaseUrl;
        public FeedItemCategory CurrentState;

        public TaskInfo(Uri shoutCastBaseUrl, FeedItemCategory currentState)
        {
            this.ShoutCastBaseUrl = shoutCastBaseUrl;
            this.CurrentState = currentState;
        }

    }
}
