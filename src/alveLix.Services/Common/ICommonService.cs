/*
 * Declares reference-data operations: reading, paging, creating, updating and deleting colors and
 * customers by code. It also looks up a currency or time zone by code and reports system health.
 */
using System.Collections.Generic;
using alveLix.Core.Domain.Common;
using alveLix.Services.Models;

namespace alveLix.Services.Common
{
    public interface ICommonService
    {

        Color GetColor(string code);
        List<Color> GetColors();
        /// <summary>
        /// The overloads that take DataTablesParam return object rather than a typed list.
        /// </summary>
        object GetColors(DataTablesParam param);

        void CreateColor(Color color);

        void UpdateColor(Color color);

        void DeleteColor(string code);


        Currency GetCurrency(string code);
        TimesZone GetTimeZone(string code);

        Customer GetCustomer(string Id);
        List<Customer> GetCustomers();
        object GetCustomers(DataTablesParam param);

        void CreateCustomer(Customer customer);

        void UpdateCustomer(Customer customer);

        void DeleteCustomer(string code);

        List<SystemHealthModel> GetSystemHealth();
    }
}
