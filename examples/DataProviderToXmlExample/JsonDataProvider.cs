/*
 * Serves every query of the provider interface from one parsed JSON document. The constructor
 * parses the text once. Each property or method then forwards to the shared Rows helper with the
 * JSON member name and its column/filter pairs. Rows turns each array element into a new
 * dictionary, converting values through GetValue, and keeps the rows whose filtered columns match.
 * Nothing is cached, so every call walks the array again and returns a fresh list that the caller
 * may change.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Evolution.EFP.Export.DataProvider;

namespace DataProviderToXmlExample
{
    // An IDataProvider over one JSON object: each property is named after a member and holds that member's rows.
    public class JsonDataProvider : IDataProvider
    {
        /// <summary>
        /// The parsed root must be a JSON object, since TryGetProperty in Rows throws
        /// InvalidOperationException for any other kind of root.
        /// </summary>
        private readonly JsonElement root;

        public JsonDataProvider(string json)
        {
            // Malformed text makes Parse throw JsonException here, before any query runs.
            root = JsonDocument.Parse(json).RootElement;
        }

        /// <summary>
        /// Unfiltered members pass no pairs, so Rows returns every element of the named array.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> Submitter { get { return Rows("Submitter"); } }
        public IEnumerable<Dictionary<string, object>> Companies { get { return Rows("Companies"); } }
        public IEnumerable<Dictionary<string, object>> EncryptedFields { get { return Rows("EncryptedFields"); } }
        public IEnumerable<Dictionary<string, object>> EParameters { get { return Rows("EParameters"); } }

        /// <summary>
        /// Each of these passes one "CompanyID" filter, and a null companyId disables it, returning
        /// all rows of that member.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> Company940StateCreditReductions(string companyId) { return Rows("Company940StateCreditReductions", "CompanyID", companyId); }
        public IEnumerable<Dictionary<string, object>> OverrideTotals(string companyId) { return Rows("OverrideTotals", "CompanyID", companyId); }
        public IEnumerable<Dictionary<string, object>> Worksites(string companyId) { return Rows("Worksites", "CompanyID", companyId); }
        public IEnumerable<Dictionary<string, object>> Employees(string companyId) { return Rows("Employees", "CompanyID", companyId); }
        public IEnumerable<Dictionary<string, object>> FederalEmployees(string companyId) { return Rows("FederalEmployees", "CompanyID", companyId); }
        public IEnumerable<Dictionary<string, object>> Vendors(string companyId) { return Rows("Vendors", "CompanyID", companyId); }
        public IEnumerable<Dictionary<string, object>> Vendor1099Ss(string companyId) { return Rows("Vendor1099Ss", "CompanyID", companyId); }
        public IEnumerable<Dictionary<string, object>> Vendor1098Cs(string companyId) { return Rows("Vendor1098Cs", "CompanyID", companyId); }
        public IEnumerable<Dictionary<string, object>> Vendor1098Es(string companyId) { return Rows("Vendor1098Es", "CompanyID", companyId); }
        public IEnumerable<Dictionary<string, object>> Vendor1098Ts(string companyId) { return Rows("Vendor1098Ts", "CompanyID", companyId); }
        public IEnumerable<Dictionary<string, object>> Recipients(string companyId) { return Rows("Recipients", "CompanyID", companyId); }
        public IEnumerable<Dictionary<string, object>> RecipientT4s(string companyId) { return Rows("RecipientT4s", "CompanyID", companyId); }
        public IEnumerable<Dictionary<string, object>> RecipientT4As(string companyId) { return Rows("RecipientT4As", "CompanyID", companyId); }
        public IEnumerable<Dictionary<string, object>> RecipientT5s(string companyId) { return Rows("RecipientT5s", "CompanyID", companyId); }

        /// <summary>
        /// Filters apply independently: passing null for type and subType returns rows matched only
        /// on companyId and jurisdiction.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> Liabilities(string companyId, string jurisdiction, string type, string subType)
        {
            return Rows("Liabilities", "CompanyID", companyId, "Jurisdiction", jurisdiction, "Type", type, "SubType", subType);
        }

        public IEnumerable<Dictionary<string, object>> Payments(string companyId, string jurisdiction, string type, string subType)
        {
            return Rows("Payments", "CompanyID", companyId, "Jurisdiction", jurisdiction, "Type", type, "SubType", subType);
        }

        public IEnumerable<Dictionary<string, object>> PaymentHistories(string companyId, string jurisdiction, string type, string subType)
        {
            return Rows("PaymentHistories", "CompanyID", companyId, "Jurisdiction", jurisdiction, "Type", type, "SubType", subType);
        }

        /// <summary>
        /// Filtered on "State" alone, so a row with "State": "NY" is kept for state "NY" but not
        /// for "ny", because the comparison is exact text.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> CompaniesForState(string state) { return Rows("CompaniesForState", "State", state); }

        public IEnumerable<Dictionary<string, object>> CompaniesForLocal(string state, string localCode)
        {
            return Rows("CompaniesForLocal", "State", state, "LocalCode", localCode);
        }

        public IEnumerable<Dictionary<string, object>> EmployeeForState(string companyId, string employeeId, string state)
        {
            return Rows("EmployeeForState", "CompanyID", companyId, "EmployeeID", employeeId, "State", state);
        }

        public IEnumerable<Dictionary<string, object>> EmployeeForLocal(string companyId, string employeeId, string state, string localCode, string municipalityCode)
        {
            return Rows("EmployeeForLocal", "CompanyID", companyId, "EmployeeID", employeeId, "State", state, "LocalCode", localCode, "MunicipalityCode", municipalityCode);
        }

        public IEnumerable<Dictionary<string, object>> Vendor1099Miscs(string companyId, string state) { return Rows("Vendor1099Miscs", "CompanyID", companyId, "State", state); }
        public IEnumerable<Dictionary<string, object>> Vendor1099Divs(string companyId, string state) { return Rows("Vendor1099Divs", "CompanyID", companyId, "State", state); }
        public IEnumerable<Dictionary<string, object>> Vendor1099Ints(string companyId, string state) { return Rows("Vendor1099Ints", "CompanyID", companyId, "State", state); }
        public IEnumerable<Dictionary<string, object>> Vendor1099Oids(string companyId, string state) { return Rows("Vendor1099Oids", "CompanyID", companyId, "State", state); }
        public IEnumerable<Dictionary<string, object>> Vendor1099Patrs(string companyId, string state) { return Rows("Vendor1099Patrs", "CompanyID", companyId, "State", state); }
        public IEnumerable<Dictionary<string, object>> Vendor1099Ks(string companyId, string state) { return Rows("Vendor1099Ks", "CompanyID", companyId, "State", state); }
        public IEnumerable<Dictionary<string, object>> Vendor1099Rs(string companyId, string state) { return Rows("Vendor1099Rs", "CompanyID", companyId, "State", state); }
        public IEnumerable<Dictionary<string, object>> Vendor1099Bs(string companyId, string state) { return Rows("Vendor1099Bs", "CompanyID", companyId, "State", state); }
        public IEnumerable<Dictionary<string, object>> VendorW2Gs(string companyId, string state) { return Rows("VendorW2Gs", "CompanyID", companyId, "State", state); }

        // The rows of a member's property whose columns equal, as text, each filter value that is not null.
        private List<Dictionary<string, object>> Rows(string member, params string[] columnsAndValues)
        {
            var rows = new List<Dictionary<string, object>>();
            JsonElement property;
            // An absent member yields the empty list rather than an error.
            if (!root.TryGetProperty(member, out property))
            {
                return rows;
            }

            // The member must be an array of objects, because EnumerateArray and EnumerateObject
            // throw InvalidOperationException on other value kinds.
            foreach (var element in property.EnumerateArray())
            {
                var row = new Dictionary<string, object>();
                foreach (var column in element.EnumerateObject())
                {
                    // A key repeated within one object overwrites the earlier value, so the last
                    // occurrence wins.
                    row[column.Name] = GetValue(column.Value);
                }

                var matches = true;
                // Arguments are read as column/value pairs at even and odd indexes. Every caller
                // above passes an even count, and an odd count would make columnsAndValues[i + 1]
                // throw IndexOutOfRangeException.
                for (var i = 0; i < columnsAndValues.Length; i += 2)
                {
                    var value = columnsAndValues[i + 1];
                    object rowValue;
                    // A null filter value skips its column. Otherwise the row fails if the column
                    // is absent or JSON null, or if the converted value's ToString differs from
                    // the filter by ordinal comparison. For example, JSON 42 becomes long 42,
                    // whose text "42" matches filter "42". A date string instead becomes a
                    // DateTime, and its culture-formatted text is compared, not the original JSON
                    // text.
                    if (value != null && (!row.TryGetValue(columnsAndValues[i], out rowValue) || rowValue == null || rowValue.ToString() != value))
                    {
                        matches = false;
                    }
                }

                if (matches)
                {
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>
        /// Maps a JSON value to the object stored in a row, which decides both the types callers
        /// receive and the text used for filtering.
        /// </summary>
        private static object GetValue(JsonElement value)
        {
            DateTime date;
            long number;
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    // Strings that TryGetDateTime accepts in ISO 8601 form become DateTime; every
                    // other string stays a string, including digit-only text such as "42".
                    return value.TryGetDateTime(out date) ? (object)date : value.GetString();
                case JsonValueKind.Number:
                    // Integers within the long range become long, and anything else, such as 2.5
                    // or an integer too large for long, becomes decimal. GetDecimal throws
                    // FormatException for numbers beyond decimal's range.
                    return value.TryGetInt64(out number) ? (object)number : value.GetDecimal();
                case JsonValueKind.Null:
                    return null;
                default:
                    // True, false, arrays and objects come back as their raw JSON text, for
                    // example "true" or "[1,2]".
                    return value.GetRawText();
            }
        }
    }
}
