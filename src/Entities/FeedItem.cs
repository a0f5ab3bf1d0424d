/*
 * LINQ to SQL entity mapped by its attributes to the FeedItem table. Each row is a genre, station
 * or stream url, told apart by Category, which holds the name of a FeedItemCategory value.
 */
using System;
using System.Data.Linq.Mapping;

namespace Garrador.Yawr.Entities
{
    /// <summary>
    /// A genre, station or stream url, stored in table FeedItem
    /// </summary>
    [Table(Name = "FeedItem")]
    public class FeedItem
    {
        [Column(IsPrimaryKey = true)]
        public Guid Id { get; set; }

        [Column]
        public string Title { get; set; }

        [Column]
        public string Link { get; set; }

        [Column]
        public string Description { get; set; }

        /// <summary>
        /// Text kept apart from the key Id. The RSS tests show it takes the item's link when the
        /// feed gives no guid.
        /// </summary>
        [Column]
        public string Guid { get; set; }

        [Column]
        public DateTime? PubDate { get; set; }

        [Column]
        public bool? Read { get; set; }

        [Column]
        public string Source { get; set; }

        [Column]
        public string Category { get; set; }

        [Column]
        public string Genre { get; set; }

        [Column]
        public string Pls { get; set; }

        [Column]
        public bool? IsFavorite { get; set; }
    }
}
