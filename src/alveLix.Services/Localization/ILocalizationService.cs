/*
 * Declares lookups of localized resource strings by language, optionally narrowed by auction,
 * market or scope, alongside create, update and delete of single ResourceLocaleString entries.
 * Resources can be exported to an Excel file or loaded from Excel files or a stream. The interface
 * also reads languages and resource markets by code and builds translated log descriptions and
 * company texts for message recipients.
 */
using alveLix.Core.Domain.Localization;
using alveLix.Services.Models;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace alveLix.Services.Localization
{
    public interface ILocalizationService
    {
        ResourceModel GetResourceLocaleStringById(string resourceId);

        /// <summary>
        /// This overload and the two below return the same kind of dictionary from string to
        /// string, filtered by language alone, by language and scope, or by auction, language and
        /// market.
        /// </summary>
        Dictionary<string, string> GetResourcesLocaleString(string auctionId, string languageCode, string marketCode);

        Dictionary<string, string> GetResourcesLocaleString(string languageCode);

        Dictionary<string, string> GetResourcesLocaleString(string languageCode, string scope);

        object GetResources(DataTablesParam param);

        Task GetResourcesExcelReport(string filePath);

        Task UploadResourceExcel(List<FileInfo> fileList);

        Task LoadResourcesFromExcelAsync(string account, string fileName, Stream content);

        void CreateResource(ResourceLocaleString resource);

        void UpdateResource(ResourceLocaleString resource);

        void DeleteResource(string resourceId);

        Language GetLanguage(string code);

        List<Language> GetLanguages();

        ResourceMarket GetResourceMarket(string code);

        List<ResourceMarket> GetResourceMarkets();

        string GetResource(string resourceCode, string languageCode);

        string GetTranslationForLogDescription(string eventSubtype, string languageCode, string parameters);

        /// <summary>
        /// Same as the overload above, but it takes a dictionary of languages instead of one
        /// language code.
        /// </summary>
        string GetTranslationForLogDescription(string eventSubtype, Dictionary<string, string> languages, string parameters);

        string GetCompanyTextForMessageRecipient(string auctionId, string languageCode, bool IsOwner, string description);
    }
}
