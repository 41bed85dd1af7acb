/*
 * EF Core context over PostgreSQL that maps the domain entities and seeds lookup tables. The
 * connection string given to the constructor is applied in OnConfiguring, so each instance can
 * target its own database. OnModelCreating gives BiddingList a composite key and links its two
 * item collections through matching composite foreign keys. It keys each code table by Code, and
 * seeds four auction lookups from enum names plus fixed rows for languages, markets, currencies
 * and one time zone.
 */
using System;
using System.Linq;
using alveLix.Core.Domain.Auctions;
using alveLix.Core.Domain.Audit;
using alveLix.Core.Domain.Bidders;
using alveLix.Core.Domain.Biddings;
using alveLix.Core.Domain.Chat;
using alveLix.Core.Domain.Common;
using alveLix.Core.Domain.Localization;
using alveLix.Core.Domain.Users;
using Microsoft.EntityFrameworkCore;

namespace alveLix.Data
{
    /// <summary>
    /// Auction database (PostgreSQL): the mapped entities and the lookup rows the jobs need
    /// </summary>
    public class AuctionObjectContext : DbContext, IDbContext
    {
        private readonly string _connectionString;

        /// <summary>Creates a context on a PostgreSQL connection string</summary>
        public AuctionObjectContext(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>Uses PostgreSQL</summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Options come from here, so the constructor needs only a plain string, which is how
            // both the container and the startup code create the context.
            optionsBuilder.UseNpgsql(_connectionString);
        }

        /// <summary>Maps the entities and seeds the lookup rows</summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Auction>();
            modelBuilder.Entity<AuctionBidderLot>();
            modelBuilder.Entity<BidderList>();
            // The key pairs AuctionId with Id, so the same list id, such as 1, can appear in two
            // auctions.
            modelBuilder.Entity<BiddingList>().HasKey(l => new { l.AuctionId, l.Id });
            // Each item's AuctionId and BiddingListId must match the key parts in that same order.
            // WithOne() leaves the item with no navigation back to its list.
            modelBuilder.Entity<BiddingList>().HasMany(l => l.BiddingPriceListItems).WithOne().HasForeignKey(i => new { i.AuctionId, i.BiddingListId });
            modelBuilder.Entity<BiddingList>().HasMany(l => l.BiddingQuantitativeItems).WithOne().HasForeignKey(i => new { i.AuctionId, i.BiddingListId });
            // BiddingBid.BiddingQuantitativeItemId has the convention name for the foreign key of
            // BiddingQuantitativeItem.BiddingBids, so EF Core uses it for that link.
            modelBuilder.Entity<BiddingBid>();
            modelBuilder.Entity<EvaluationRule>();
            modelBuilder.Entity<EvaluationItemRule>();
            modelBuilder.Entity<ChatHistory>();
            modelBuilder.Entity<ChatHistoryRecipient>();
            modelBuilder.Entity<User>();
            modelBuilder.Entity<Customer>();
            modelBuilder.Entity<Log>();
            modelBuilder.Entity<EventHistory>();
            modelBuilder.Entity<ResourceLocaleString>();
            // Colours are keyed by code, and no rows are seeded.
            modelBuilder.Entity<Color>().HasKey(c => c.Code);

            modelBuilder.Entity<AuctionState>().HasKey(c => c.Code);
            // HasData rows must carry their key, and Lookups fills Code from each enum name, so
            // every member becomes one row.
            modelBuilder.Entity<AuctionState>().HasData(Lookups<AuctionState>(typeof(AuctionStateEnum)));
            modelBuilder.Entity<AuctionType>().HasKey(c => c.Code);
            modelBuilder.Entity<AuctionType>().HasData(Lookups<AuctionType>(typeof(AuctionTypeEnum)));
            modelBuilder.Entity<AuctionVersion>().HasKey(c => c.Code);
            modelBuilder.Entity<AuctionVersion>().HasData(Lookups<AuctionVersion>(typeof(AuctionVersionEnum)));
            modelBuilder.Entity<AuctionEvaluationType>().HasKey(c => c.Code);
            modelBuilder.Entity<AuctionEvaluationType>().HasData(Lookups<AuctionEvaluationType>(typeof(AuctionEvaluationTypeEnum)));

            modelBuilder.Entity<Language>().HasKey(c => c.Code);
            // Changing these fixed rows alters what EnsureCreated writes to a new database, not
            // the rows of an existing one.
            modelBuilder.Entity<Language>().HasData(new Language { Code = "en", LocaleFile = "en.json" }, new Language { Code = "pt", LocaleFile = "pt.json" });
            modelBuilder.Entity<ResourceMarket>().HasKey(c => c.Code);
            modelBuilder.Entity<ResourceMarket>().HasData(new ResourceMarket { Code = "FenlalioGov" }, new ResourceMarket { Code = "FenlalioPrivate" });
            modelBuilder.Entity<Currency>().HasKey(c => c.Code);
            modelBuilder.Entity<Currency>().HasData(new Currency { Code = "EUR" }, new Currency { Code = "USD" });
            modelBuilder.Entity<TimesZone>().HasKey(c => c.Code);
            // Europe/Lisbon is seeded with a difference of 0 hours.
            modelBuilder.Entity<TimesZone>().HasData(new TimesZone { Code = "Europe/Lisbon", Difference = 0 });
        }

        /// <summary>
        /// Builds one row per enum name, with Code and Description both set to that name; for
        /// example, AuctionEvaluationTypeEnum gives Price and MultiCriteria. An enum's names are
        /// unique, so the Code keys never collide.
        /// </summary>
        private static T[] Lookups<T>(Type codes) where T : AuctionLookup, new()
        {
            return Enum.GetNames(codes).Select(n => new T { Code = n, Description = n }).ToArray();
        }
    }
}
