/*
 * Declares the row source a provider must supply, where each member returns a sequence of rows and
 * each row maps column names to values. The members group by their parameters: unkeyed
 * collections, per-company lookups, jurisdiction, type and subtype queries, state and local
 * lookups, and per-company-and-state vendor forms. The interface fixes no value types or matching
 * rule. In JsonDataProvider, each parameter becomes an exact-text match on the like-named column,
 * and a null argument matches every row.
 */
using System.Collections.Generic;

namespace Evolution.EFP.Export.DataProvider
{
    public interface IDataProvider
    {
        /// <summary>
        /// The four properties take no key, and in JsonDataProvider they return every row of the
        /// same-named JSON member.
        /// </summary>
        IEnumerable<Dictionary<string, object>> Submitter { get; }
        IEnumerable<Dictionary<string, object>> Companies { get; }
        IEnumerable<Dictionary<string, object>> EncryptedFields { get; }
        IEnumerable<Dictionary<string, object>> EParameters { get; }

        IEnumerable<Dictionary<string, object>> Company940StateCreditReductions(string companyId);
        IEnumerable<Dictionary<string, object>> OverrideTotals(string companyId);
        IEnumerable<Dictionary<string, object>> Worksites(string companyId);
        IEnumerable<Dictionary<string, object>> Employees(string companyId);
        IEnumerable<Dictionary<string, object>> FederalEmployees(string companyId);
        IEnumerable<Dictionary<string, object>> Vendors(string companyId);
        IEnumerable<Dictionary<string, object>> Vendor1099Ss(string companyId);
        IEnumerable<Dictionary<string, object>> Vendor1098Cs(string companyId);
        IEnumerable<Dictionary<string, object>> Vendor1098Es(string companyId);
        IEnumerable<Dictionary<string, object>> Vendor1098Ts(string companyId);
        IEnumerable<Dictionary<string, object>> Recipients(string companyId);
        IEnumerable<Dictionary<string, object>> RecipientT4s(string companyId);
        IEnumerable<Dictionary<string, object>> RecipientT4As(string companyId);
        IEnumerable<Dictionary<string, object>> RecipientT5s(string companyId);

        /// <summary>
        /// These three share one signature, so an implementation can serve them with one query that
        /// differs only in its source. JsonDataProvider filters each on CompanyID, Jurisdiction,
        /// Type and SubType.
        /// </summary>
        IEnumerable<Dictionary<string, object>> Liabilities(string companyId, string jurisdiction, string type, string subType);
        IEnumerable<Dictionary<string, object>> Payments(string companyId, string jurisdiction, string type, string subType);
        IEnumerable<Dictionary<string, object>> PaymentHistories(string companyId, string jurisdiction, string type, string subType);

        IEnumerable<Dictionary<string, object>> CompaniesForState(string state);
        IEnumerable<Dictionary<string, object>> CompaniesForLocal(string state, string localCode);
        /// <summary>
        /// EmployeeForState and EmployeeForLocal key on one employee within a company yet still
        /// return a sequence, which may hold zero or several rows.
        /// </summary>
        IEnumerable<Dictionary<string, object>> EmployeeForState(string companyId, string employeeId, string state);
        IEnumerable<Dictionary<string, object>> EmployeeForLocal(string companyId, string employeeId, string state, string localCode, string municipalityCode);

        IEnumerable<Dictionary<string, object>> Vendor1099Miscs(string companyId, string state);
        IEnumerable<Dictionary<string, object>> Vendor1099Divs(string companyId, string state);
        IEnumerable<Dictionary<string, object>> Vendor1099Ints(string companyId, string state);
        IEnumerable<Dictionary<string, object>> Vendor1099Oids(string companyId, string state);
        IEnumerable<Dictionary<string, object>> Vendor1099Patrs(string companyId, string state);
        IEnumerable<Dictionary<string, object>> Vendor1099Ks(string companyId, string state);
        IEnumerable<Dictionary<string, object>> Vendor1099Rs(string companyId, string state);
        IEnumerable<Dictionary<string, object>> Vendor1099Bs(string companyId, string state);
        IEnumerable<Dictionary<string, object>> VendorW2Gs(string companyId, string state);
    }
}
