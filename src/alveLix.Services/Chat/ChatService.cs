using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using alveLix.Core.Data;
using alveLix.Core.Domain.Auctions;
using alveLix.Core.Domain.Chat;
using alveLix.Services.Auctions;
using alveLix.Services.Cache;
using alveLix.Services.Models;
using alveLix.Services.Report;
using alveLix.Services.Users;
using alveLix.Services.Localization;
using alveLix.Core.Domain.Bidders;
using Microsoft.EntityFrameworkCore;

namespace alveLix.Services.Chat
{
	/// <summary>
	/// Stores and reads auction chat messages. Reads try the cache and fall back to the database,
	/// and rows read from the database are written back to the cache.
	/// </summary>
	public class ChatService : IChatService
	{
		private readonly IRepository<ChatHistory> _chatHistoryRepository;
		private readonly IUserService _userService;
		private readonly IAuctionService _auctionService;
		private readonly ICacheService _cacheService;
		private readonly IReportService _reportService;
		private readonly ILocalizationService _localizationService;

		public ChatService(IRepository<ChatHistory> chatHistoryRepository, IUserService userService,
			IAuctionService auctionService, ICacheService cacheService, IReportService reportService, ILocalizationService localizationService)
		{
			this._chatHistoryRepository = chatHistoryRepository;
			this._userService = userService;
			this._auctionService = auctionService;
			this._cacheService = cacheService;
			this._reportService = reportService;
			this._localizationService = localizationService;
		}

		#region Public data access methods

		/// <summary>
		/// Added the ChatHistory in the Redis, if the channel doesnt has subscribers yet then the chat message will be stored
		/// inside the database. Else, they will be put directly on the Redis and the Service will store them if the user is not showing
		/// the chat.
		/// </summary>
		/// <param name="model">Message object</param>
		public virtual void SaveMessage(ChatModel model)
		{
			if (model == null)
				throw new ArgumentNullException("Data parameter could not be null");

			var auctionModel = _auctionService.GetAuction(model.AuctionId);

			if (auctionModel == null)
				throw new Exception("AuctionId not valid");

			// Precondition: the sender's code and every recipient code must appear in the
			// auction's bidder list (matched case-insensitively).
			var chatHistory = ParseModel(model);

			// The item is cached and indexed under both hashes before it is published, so a
			// subscriber reacting to the message already finds it. When the publish reaches one or
			// more subscribers, this method writes nothing to the database.
			_cacheService.Set(chatHistory, new List<string>()
			{
				"hash:chathistory:id>key",
				"hash:chathistory:id>auctionid"
			}, new List<string>()
			{
				chatHistory.Key,
				chatHistory.AuctionId.ToString()
			}, "Id");
			
			//Publish message in Redis
			var numSubscribers = _cacheService.PublishMessage("Chat", chatHistory);

			//Only on the case when there isnt any subscriber to the channel we save in database...
			if (numSubscribers == 0)
				_chatHistoryRepository.Insert(chatHistory);

		}

		/// <summary>
		/// Create the ChatHistory object given the data of the ChatModel 
		/// </summary>
		/// <param name="data">ChatModel</param>
		/// <returns>ChatHistory</returns>
		private ChatHistory ParseModel(ChatModel data)
		{
			var chatHistory = new ChatHistory();
			var dateTime = DateTime.UtcNow;

			//Get Auction Participants list...
			var biddersList = _auctionService.GetBiddersList(data.AuctionId.ToString());
			//Get CompanyName and Id, based on CompanyCode parameter
			var company = biddersList.FirstOrDefault(c => c.CompanyCode.Equals(data.CompanyCode, StringComparison.InvariantCultureIgnoreCase));

			// The Id is created here so each recipient row can carry ChatHistoryId before anything
			// is inserted.
			chatHistory.Id = Guid.NewGuid();
			// Guid.Parse throws FormatException when AuctionId is not a Guid.
			chatHistory.AuctionId = Guid.Parse(data.AuctionId);
			chatHistory.CompanyId = company.Id;
			chatHistory.CompanyCode = company.CompanyCode;
			chatHistory.CompanyName = company.CompanyName;
			chatHistory.Key = data.Key;
			chatHistory.SendDate = data.SendDate;
			chatHistory.Content = data.Content;
			chatHistory.UpdatedBy = chatHistory.CreatedBy = data.UserName;
			// Sender and recipient rows all share one UtcNow timestamp.
			chatHistory.UpdatedOnUtc = chatHistory.CreatedOnUtc = dateTime;

			//Create and add records for the Recipients of this message
			ChatHistoryRecipient chatHistoryRecipient;
			var chatHistoryRecipientList = new List<ChatHistoryRecipient>();

			//Foreach recipient create an instance chatHistoryRecipient and add to the list.
			foreach (var companyCode in data.RecipientsCode)
			{
				// Recipient codes are not de-duplicated; a repeated code gives a second recipient
				// row with its own Id.
				company = biddersList.FirstOrDefault(c => c.CompanyCode.Equals(companyCode, StringComparison.InvariantCultureIgnoreCase));

				chatHistoryRecipient = new ChatHistoryRecipient();
				chatHistoryRecipient.Id = Guid.NewGuid();
				chatHistoryRecipient.ChatHistoryId = chatHistory.Id;
				chatHistoryRecipient.CompanyId = company.Id;
				chatHistoryRecipient.CompanyCode = company.CompanyCode;
				chatHistoryRecipient.CompanyName = company.CompanyName;
				chatHistoryRecipient.UpdatedBy = chatHistoryRecipient.CreatedBy = data.UserName;
				chatHistoryRecipient.UpdatedOnUtc = chatHistoryRecipient.CreatedOnUtc = dateTime;

				chatHistoryRecipientList.Add(chatHistoryRecipient);
			}

			//Add Recipient records in the ChatHistory
			chatHistory.ChatHistoryRecipients = chatHistoryRecipientList;

			return chatHistory;
		}

		/// <summary>
		/// Gets a specific Chat Message
		/// </summary>
		/// <param name="messageId">MessageId.</param>
		public virtual ChatHistory GetMessage(string messageId)
		{
			if (string.IsNullOrEmpty(messageId))
				throw new ArgumentNullException("MessageId parameter could not be null");

			Guid lookupGuid;
			if (!Guid.TryParse(messageId, out lookupGuid)) { throw new ArgumentException("Couldn't parse the guid", "lookupGuid"); }
			// Cache first. On a miss the row is cached by Id only, without the key or auction
			// hashes, so hash lookups will not reach it.
			var chatHistory = _cacheService.Get<ChatHistory>(messageId);
			if (chatHistory == null)
			{
				chatHistory = _chatHistoryRepository.GetById(lookupGuid);

				if (chatHistory != null)
					_cacheService.Set(chatHistory);
			}

			return chatHistory;
		}

		/// <summary>
		/// Gets the list of messages ordered by send date descending.
		/// </summary>
		/// <param name="auctionId">AuctionId, used to filter.</param>
		/// <param name="companyCode">CompanyCode, used to filter.</param>
		/// <param name="pageIndex">Page index, used to filter.</param>
		/// <param name="pageSize">Page size, used to filter.</param>
		/// <returns>Returns the filtered messages list.</returns>
		public virtual List<ChatHistory> GetCompanyMessages(string auctionId, string companyCode, int pageIndex, int pageSize)
		{
			if (string.IsNullOrEmpty(auctionId))
				throw new ArgumentNullException("AuctionId parameter could not be null");
			Guid lookupGuid;
			if (!Guid.TryParse(auctionId, out lookupGuid)) { throw new ArgumentException("Couldn't parse the guid", "lookupGuid"); }

			if (string.IsNullOrEmpty(companyCode))
				throw new ArgumentNullException("CompanyCode paremeter could not be null");

			// Zero is accepted for both paging values; only negatives are rejected.
			if (pageIndex < 0)
				throw new ArgumentNullException("PageIndex parameter could not be negative");

			if (pageSize < 0)
				throw new ArgumentNullException("PageSize parameter could not be negative");

			var chatHistoryRecords = new List<ChatHistory>();


			// Only messages sent by the company are matched, not ones it received. ToLower on both
			// sides gives a case-insensitive match the database query can express. ToList loads
			// and caches every matching row, not just the page.
			chatHistoryRecords = _chatHistoryRepository.TableNoTracking.Include(c => c.ChatHistoryRecipients)
				.Where(c => c.AuctionId == lookupGuid && c.CompanyCode.ToLower() == companyCode.ToLower())
				.OrderByDescending(c => c.SendDate).ToList();
			// Rows are indexed with auctionId exactly as the caller passed it. Hash lookups
			// compare values exactly, so they must use the same string form.
			if (chatHistoryRecords.Count() > 0)
				_cacheService.SetAll(chatHistoryRecords, "hash:chathistory:id>auctionid", auctionId, "Id");
			//PagedList only gets the number of rows that we need inside the current page based in the PageIndex and PageSize
			return new PagedList<ChatHistory>(chatHistoryRecords, pageIndex, pageSize);

		}

		/// <summary>
		/// Gets the list of messages of a key, ordered by send date descending.
		/// </summary>
		/// <param name="key">Key.</param>
		/// <returns>Returns the filtered messages list.</returns>
		public virtual List<ChatHistory> GetCompanyMessagesGroupByKey(string key)
		{
			if (string.IsNullOrEmpty(key))
				throw new ArgumentNullException("Key parameter could not be null");

			var chatHistoryRecords = new List<ChatHistory>();

			// Returns every message of the key regardless of company; export and recipient lookup
			// rely on this.
			chatHistoryRecords = _chatHistoryRepository.TableNoTracking.Include(c => c.ChatHistoryRecipients).Where(c => c.Key.Equals(key))
				.OrderByDescending(c => c.SendDate).ToList();

			if (chatHistoryRecords.Count() > 0)
				_cacheService.SetAll(chatHistoryRecords, "hash:chathistory:id>key", key, "Id");
			return chatHistoryRecords;
		}

		/// <summary>
		/// Gets the list of messages of a key, ordered by send date descending.
		/// </summary>
		/// <param name="key">Key.</param>
		/// <param name="companyCode">CompanyCode.</param>
		/// <param name="pageIndex">Page index, used to filter.</param>
		/// <param name="pageSize">Page size, used to filter.</param>
		/// <returns>Returns the filtered messages list.</returns>
		public virtual List<ChatHistory> GetCompanyMessagesGroupByKey(string key, string companyCode, int pageIndex, int pageSize)
		{
			if (string.IsNullOrEmpty(key))
				throw new ArgumentNullException("Key parameter could not be null");

			if (string.IsNullOrEmpty(companyCode))
				throw new ArgumentNullException("CompanyCode parameter could not be null");

			if (pageIndex < 0)
				throw new ArgumentNullException("PageIndex parameter could not be negative");

			if (pageSize < 0)
				throw new ArgumentNullException("PageSize parameter could not be negative");

			var chatHistoryRecords = new List<ChatHistory>();

			// A company sees a message if it sent it or is one of its recipients.
			chatHistoryRecords = _chatHistoryRepository.TableNoTracking.Include(c => c.ChatHistoryRecipients)
					    .Where(
					    	c =>
					    	c.Key.Equals(key) &&
					    	(c.CompanyCode.ToLower() == companyCode.ToLower()
					    	|| c.ChatHistoryRecipients.Any(r => r.CompanyCode.ToLower() == companyCode.ToLower())))
					    .OrderByDescending(c => c.SendDate).ToList();

			if (chatHistoryRecords.Count() > 0)
				_cacheService.SetAll(chatHistoryRecords, "hash:chathistory:id>key", key, "Id");

			return new PagedList<ChatHistory>(chatHistoryRecords, pageIndex, pageSize);
		}

		/// <summary>
		/// Using redis, performs search inside the list of messages filtered first by auctionId, ordered by send date descending. Any word can be used to find
		/// a possible match.
		/// </summary>
		/// <param name="search">Key word that will be searched from the list.</param>
		/// <param name="auctionId">AuctionId string.</param>
		/// <param name="companyCode">CompanyCode string.</param>
		public List<ChatModel> SearchCompanyMessages(string search, string auctionId, string companyCode)
		{
			if (string.IsNullOrEmpty(auctionId))
				throw new ArgumentNullException("AuctionId parameter could not be null");

			Guid lookupGuid;
			if (!Guid.TryParse(auctionId, out lookupGuid))
				throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

			if (string.IsNullOrEmpty(search))
				throw new ArgumentNullException("Search parameter could not be null");

			if (string.IsNullOrEmpty(companyCode))
				throw new ArgumentNullException("CompanyCode parameter could not be null");

			var queryChatMessagesLastKeyWithBidderName = new List<ChatModel>();

			//return the most recent messages based on query
			if (search.Equals("ALL", StringComparison.InvariantCultureIgnoreCase))
			{
				// "ALL" (any case) is a reserved search word. It returns the auction's messages
				// that reach at least one other bidder and that the company sent or received. The
				// caller is excluded by an exact, case-sensitive code comparison.
				var bidderList = _auctionService.GetBiddersList(auctionId).Where(c => c.CompanyCode != companyCode).Select(c => c.Id).ToList();

				// This scans every cached ChatHistory of every auction in memory. The database is
				// queried only when the cache yields nothing, so a partly cached auction returns
				// only its cached messages.
				var list = _cacheService.GetAll<ChatHistory>().Where(c => c.AuctionId == lookupGuid &&
						c.ChatHistoryRecipients.Any(r => bidderList.Contains(r.CompanyId)) &&
						(c.CompanyCode.Equals(companyCode, StringComparison.InvariantCultureIgnoreCase) || c.ChatHistoryRecipients.Any(r => r.CompanyCode.Equals(companyCode, StringComparison.InvariantCultureIgnoreCase)))
						).OrderByDescending(c => c.SendDate).
						Select(c => new ChatModel()
						{
							AuctionId = auctionId,
							Content = c.Content,
							SendDate = c.SendDate,
							Key = c.Key,
							RecipientsCode = c.ChatHistoryRecipients.Select(r => r.CompanyCode).ToList(),
							CompanyName = c.CompanyName,
							CompanyCode = c.CompanyCode,
						}
										
						);

				queryChatMessagesLastKeyWithBidderName = list.ToList();

				//If there is no result in redis search in de database
				if (queryChatMessagesLastKeyWithBidderName.Count() == 0)
				{
					//chatList filtered by auction and recipients
					var listAux = _chatHistoryRepository.TableNoTracking.Include(ch => ch.ChatHistoryRecipients).
						Where(c => c.AuctionId == lookupGuid && c.ChatHistoryRecipients.Any(r => bidderList.Contains(r.CompanyId)) &&
						(c.CompanyCode.ToLower() == companyCode.ToLower() || c.ChatHistoryRecipients.Any(r => r.CompanyCode.ToLower() == companyCode.ToLower()))).OrderByDescending(c => c.SendDate).
						Select(c => new ChatModel()
						{
							AuctionId = auctionId,
							Content = c.Content,
							SendDate = c.SendDate,
							Key = c.Key,
							RecipientsCode = c.ChatHistoryRecipients.Select(r => r.CompanyCode).ToList(),
							CompanyName = c.CompanyName,
							CompanyCode = c.CompanyCode,
						}
										
						);

					queryChatMessagesLastKeyWithBidderName = listAux.ToList();
				}

			}
			else
			{
				var bls = _auctionService.GetBiddersList(auctionId);
				// Bidders whose alias contains the search text are matched only as recipients,
				// never as sender. On the cached path Contains is ordinal and case-sensitive.
				var userSearchData = new
				{
					userSearchList = bls.Where(c => c.Alias.Contains(search)).Select(c => c.Id).ToList()
				};
				
				var list = _cacheService.GetAll<ChatHistory>().Where(c => c.AuctionId == lookupGuid &&
						(c.Content.Contains(search) || c.ChatHistoryRecipients.Any(r => userSearchData.userSearchList.Contains(r.CompanyId))) &&
						(c.CompanyCode.Equals(companyCode, StringComparison.InvariantCultureIgnoreCase) || c.ChatHistoryRecipients.Any(r => r.CompanyCode.Equals(companyCode, StringComparison.InvariantCultureIgnoreCase)))
						).
						OrderByDescending(c => c.SendDate).
						Select(c => new ChatModel()
						{
							AuctionId = auctionId,
							Content = c.Content,
							SendDate = c.SendDate,
							Key = c.Key,
							RecipientsCode = c.ChatHistoryRecipients.Select(r => r.CompanyCode).ToList(),
							CompanyName = c.CompanyName,
							CompanyCode = c.CompanyCode,
						}
										
						);

				queryChatMessagesLastKeyWithBidderName = list.ToList();

				//If there is no result in redis search in de database
				if (queryChatMessagesLastKeyWithBidderName.Count() == 0)
				{
					//chatList filtered by auction, content and recipients
					var listAux = _chatHistoryRepository.TableNoTracking.Include(ch => ch.ChatHistoryRecipients).
						Where(c => c.AuctionId == lookupGuid &&
						(c.Content.Contains(search) || c.ChatHistoryRecipients.Any(r => userSearchData.userSearchList.Contains(r.CompanyId))) &&
						(c.CompanyCode.ToLower() == companyCode.ToLower() || c.ChatHistoryRecipients.Any(r => r.CompanyCode.ToLower() == companyCode.ToLower()))).
						OrderByDescending(c => c.SendDate).
						Select(c => new ChatModel()
						{
							AuctionId = auctionId,
							Content = c.Content,
							SendDate = c.SendDate,
							Key = c.Key,
							RecipientsCode = c.ChatHistoryRecipients.Select(r => r.CompanyCode).ToList(),
							CompanyName = c.CompanyName,
							CompanyCode = c.CompanyCode,
						}
										
						);

					queryChatMessagesLastKeyWithBidderName = listAux.ToList();
				}

			}


			return queryChatMessagesLastKeyWithBidderName;
		}

		/// <summary>
		/// Gets the list of message keys ordered by send date descending
		/// </summary>
		/// <param name="auctionId">AuctionId.</param>
		/// <param name="companyCode">CompanyCode.</param>
		/// <returns>Returns the filtered messages list</returns>
		public List<string> GetCompanyMessagesKeys(string auctionId, string companyCode, int pageIndex, int pageSize)
		{
			if (string.IsNullOrEmpty(auctionId))
				throw new ArgumentNullException("AuctionId parameter could not be null");
			Guid lookupGuid;
			if (!Guid.TryParse(auctionId, out lookupGuid))
				throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

			if (string.IsNullOrEmpty(companyCode))
				throw new ArgumentNullException("CompanyCode parameter could not be null");

			if (pageIndex < 0)
				throw new ArgumentNullException("PageIndex parameter could not be negative");

			if (pageSize < 0)
				throw new ArgumentNullException("PageSize parameter could not be negative");

			// Stays null when no message matches; callers receive null, not an empty list.
			IQueryable<string> queryKeyList = null;

			var queryChatHistory = _cacheService.GetAll<ChatHistory>()
											.Where(c => c.AuctionId == lookupGuid &&
												   (c.CompanyCode.Equals(companyCode, StringComparison.InvariantCultureIgnoreCase) ||
													  c.ChatHistoryRecipients.Any(r => r.CompanyCode.Equals(companyCode, StringComparison.InvariantCultureIgnoreCase))));

			//In case of no results in redis
			if (queryChatHistory.Count() == 0)
			{
				// No Include is needed: only Key and SendDate are read afterwards.
				queryChatHistory = _chatHistoryRepository.TableNoTracking
				.Where(c => c.AuctionId == lookupGuid &&
					   (c.CompanyCode.ToLower() == companyCode.ToLower() ||
						  c.ChatHistoryRecipients.Any(r => r.CompanyCode.ToLower() == companyCode.ToLower())));
			}
			
			//Only create the paged list in case of getting results
			if (queryChatHistory.Count() > 0)
			{
				// A key repeats once per message, newest first; callers remove the repeats.
				queryKeyList = queryChatHistory.OrderByDescending(c => c.SendDate).Select(c => c.Key);
				return new PagedList<string>(queryKeyList, pageIndex, pageSize);
			}
			else
				return null;

		}

		public virtual List<ChatModel> GetAllMessages(string auctionId, string companyCode, int pageIndex, int pageSize)
		{

			Guid lookupGuid;
			if (string.IsNullOrEmpty(auctionId))
				throw new ArgumentNullException("AuctionId parameter could not be null");
			if (!Guid.TryParse(auctionId, out lookupGuid))
				throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

			if (string.IsNullOrEmpty(companyCode))
				throw new ArgumentNullException("CompanyCode parameter could not be empty");
			if (pageIndex < 0)
				throw new ArgumentNullException("PageIndex parameter could not be negative");

			if (pageSize < 0)
				throw new ArgumentNullException("PageSize parameter could not be negative");

			List<ChatModel> ChatModelList = new List<ChatModel>();

			//Gets the list of keys ordered by SendDate desc
			var companyKeys = GetCompanyMessagesKeys(auctionId, companyCode, 0, int.MaxValue);

			//Build the list
			if (companyKeys == null)
				return null;
			else
			{
				// Distinct on the in-memory list keeps each key's first, newest occurrence.
				// Example: [k1, k2, k1] becomes [k1, k2], and paging then applies to distinct
				// keys.
				companyKeys = new PagedList<string>(companyKeys.Distinct(), pageIndex, pageSize);
				// Every message of each key on the page is added, so one key can yield many
				// entries.
				companyKeys.ForEach(key => {
					//Gets the messages of the key
					var queueChatMessagesByKey = GetLastMessagesByKey(key);

					foreach (var chat in queueChatMessagesByKey)
					{
						var chatModel = new ChatModel();
						chatModel.Key = key;
						chatModel.AuctionId = auctionId;

						if (chat != null)
						{
							chatModel.Content = chat.Content;
							chatModel.SendDate = chat.SendDate;
							// When recipients are not loaded, those of the key's newest message
							// stand in.
							chatModel.RecipientsCode = (chat.ChatHistoryRecipients != null) ? chat.ChatHistoryRecipients.Select(c => c.CompanyCode).ToList() : GetCompaniesFromConversationByKey(key);
							chatModel.CompanyName = chat.CompanyName;
							chatModel.CompanyCode = chat.CompanyCode;
						}
						else
						{
							chatModel.Content = null;
							chatModel.SendDate = new DateTime();
							chatModel.RecipientsCode = new List<string>();
							chatModel.CompanyName = null;
							chatModel.CompanyCode = null;
						}
						//Add to the list
						ChatModelList.Add(chatModel);
					}
				});//End foreach

				return ChatModelList;
			}
		}

        /// <summary>
        /// Gets the last message of each conversation (key) of a company, the keys ordered by send date descending.
        /// </summary>
        public virtual List<ChatModel> GetCompanyLastMessagesAndKeys(string auctionId, string companyCode, int pageIndex, int pageSize)
        {
            var chatModelList = new List<ChatModel>();
            // Arguments are validated by GetCompanyMessagesKeys. Unlike GetAllMessages, this
            // returns an empty list when nothing matches, and one entry per key.
            var companyKeys = GetCompanyMessagesKeys(auctionId, companyCode, 0, int.MaxValue);
            if (companyKeys == null)
                return chatModelList;

            foreach (var key in new PagedList<string>(companyKeys.Distinct(), pageIndex, pageSize))
            {
                var chat = GetLastMessageByKey(key);
                if (chat == null)
                    continue;

                chatModelList.Add(new ChatModel
                {
                    Key = key,
                    AuctionId = auctionId,
                    Content = chat.Content,
                    SendDate = chat.SendDate,
                    RecipientsCode = chat.ChatHistoryRecipients.Select(c => c.CompanyCode).ToList(),
                    CompanyName = chat.CompanyName,
                    CompanyCode = chat.CompanyCode
                });
            }

            return chatModelList;
        }

		/// <summary>
		/// Recipient codes of the conversation's newest message, or an empty list when the key has
		/// no messages.
		/// </summary>
		private List<string> GetCompaniesFromConversationByKey(string key)
		{
			var recipientsList = new List<string>();
			var queryConversationsByKey = GetCompanyMessagesGroupByKey(key);

			//If there is no message in the list then it returns an empty list
			if (queryConversationsByKey.Count == 0)
			{
				return recipientsList;
			}

			//Else gets the ChatHistoryId from the first (last) message and then returns the recipients list for that message.
			Guid messageId = queryConversationsByKey.FirstOrDefault().Id;
			recipientsList = GetRecipientsFromMessage(messageId);
			return recipientsList;
		}

		private List<string> GetRecipientsFromMessage(Guid messageId)
		{
			var companyRecipiensList = _cacheService.GetAll<ChatHistoryRecipient>().
				Where(c => c.ChatHistoryId == messageId).Select(c => c.CompanyCode).ToList();

			// An empty result, from a cache miss or a message without recipients, falls through to
			// the database.
			if (companyRecipiensList.Count == 0)
			{
				var conversation = _chatHistoryRepository.TableNoTracking.Include(c => c.ChatHistoryRecipients)
					.Where(c => c.Id == messageId).FirstOrDefault();
				if (conversation != null)
				{
					companyRecipiensList = conversation.ChatHistoryRecipients.Select(c => c.CompanyCode).ToList();
				}
			}

			return companyRecipiensList;
		}

		/// <summary>
		/// Gets the last chat message given the key.
		/// </summary>
		/// <returns>The message by key.</returns>
		/// <param name="key">Key.</param>
		public virtual ChatHistory GetLastMessageByKey(string key)
		{
			// Newest message of the key with its recipients, also cached under the key hash.
			var chat = _chatHistoryRepository.TableNoTracking.Include(c => c.ChatHistoryRecipients)
				.Where(c => c.Key.Equals(key))
				.OrderByDescending(c => c.SendDate).FirstOrDefault();
			if (chat != null)
				_cacheService.Set(chat, "hash:chathistory:id>key", key, "Id");

			return chat;
		}

		/// <summary>
		/// Gets all chat messages given the key, ordered by send date descending, and puts each of them in the cache.
		/// </summary>
		/// <returns>The messages by key.</returns>
		/// <param name="key">Key.</param>
		public virtual List<ChatHistory> GetLastMessagesByKey(string key)
		{
			var ChatHistoryList = _chatHistoryRepository.TableNoTracking.Include(c => c.ChatHistoryRecipients)
				.Where(c => c.Key.Equals(key))
				.OrderByDescending(c => c.SendDate).ToList();

			foreach (var chat in ChatHistoryList)
			{
				_cacheService.Set(chat, "hash:chathistory:id>key", key, "Id");
			}
			return ChatHistoryList;
		}

		/// <summary>
		/// The code match is exact and case-sensitive, unlike the case-insensitive lookups
		/// elsewhere. A company that is not a bidder throws instead of returning false.
		/// </summary>
		private bool CheckIfCompanyIsOwner(string companyCode, Auction auction)
		{
			if (auction == null || auction.Bidders == null)
			{
				throw new ArgumentNullException("Invalid auction parameter.");
			}

			BidderList bidder = auction.Bidders.FirstOrDefault(b => b.CompanyCode == companyCode);

			if (bidder == null)
			{
				throw new ArgumentException("Company not found in this auction.");
			}

			return bidder.IsOwner;
		}

		public virtual void CreateExportConversationFile(string key, string filePath, string companyCode, string auctionId, string languageCode)
		{
			// Messages come newest first, so the export lists them in that order.
			var messages = GetCompanyMessagesGroupByKey(key);
			var auction = _auctionService.GetAuctionById(auctionId);
			var bidders = new Dictionary<string, string>();
			var companyIsOwner = CheckIfCompanyIsOwner(companyCode, auction);
			var timezoneDifferencePerAuction = _auctionService.GetAuctionTimezoneDifference(auctionId, companyCode);

			// && binds before ||, so an alias replaces the name in two cases: an owner viewing
			// with ShowBidderNameForOwner off, or a non-owner viewing with
			// ShowBidderNameForOtherBidders off. Owners always keep their name. A duplicate bidder
			// code makes Add throw.
			foreach (BidderList bidder in auction.Bidders.ToList())
			{
				if (string.Equals(companyCode, bidder.CompanyCode))
				{
					bidders.Add(bidder.CompanyCode, _localizationService.GetResource("Chat_Me", languageCode));
				}
				else if (!auction.ShowBidderNameForOwner && companyIsOwner && !bidder.IsOwner || !auction.ShowBidderNameForOtherBidders && !companyIsOwner && !bidder.IsOwner)
				{
					string bidderAlias = string.Format("{0} {1}", _localizationService.GetResource("Settings_Company", languageCode), bidder.Alias);
					bidders.Add(bidder.CompanyCode, bidderAlias);
				}
				else
				{
					bidders.Add(bidder.CompanyCode, bidder.CompanyName);
				}
			}

			string conversationRow = "<div>";
			foreach (var message in messages)
			{
				string recipients = string.Empty;
				foreach (var recip in message.ChatHistoryRecipients)
				{
					// The dictionary match is case-sensitive. A sender or recipient code that is
					// not a current bidder throws KeyNotFoundException.
					recipients += bidders[recip.CompanyCode] + " ";
				}
				conversationRow += bidders[message.CompanyCode] + " --> " + recipients + "<br />";
				// CreatedOnUtc is shifted by the auction's hour offset for this company when one
				// exists, else printed as UTC. Example: offset -3 turns 14:00 into 11:00.
				conversationRow += (timezoneDifferencePerAuction.HasValue ? message.CreatedOnUtc.AddHours(timezoneDifferencePerAuction.Value) : message.CreatedOnUtc) + "<br />";
				// The message text is HTML-encoded so it shows literally inside the div.
				conversationRow += System.Net.WebUtility.HtmlEncode(message.Content) + "<br />";
				conversationRow += "---<br /><br />";
			}
			conversationRow += "</div>";

			// The target folder is created first; this does nothing when it already exists.
			Directory.CreateDirectory(Path.GetDirectoryName(filePath));
			_reportService.GetConversationReport(conversationRow, filePath);
		}

		#endregion
	}
}
