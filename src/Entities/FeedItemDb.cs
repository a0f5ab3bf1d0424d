using System.Data.Linq;

namespace Garrador.Yawr.Entities
{
    /// <summary>
    /// The DataContext of the FeedItem database
    /// </summary>
    public class FeedItemDb : DataContext
    {
        /// <summary>
        /// DataContext fills this field with the FeedItem table when the context is constructed.
        /// </summary>
        public Table<FeedItem> FeedItem;

        public FeedItemDb(string connectionString)
            : base(connectionString)
        {
        }
    }
}
