/*
 * These tests feed JSON tables through JsonDataProvider into DataProviderToXml.GetXmlFile for
 * "FED" and a filing type, load the returned bytes as XML, and check the shape of the result with
 * XPath. Rows are tied together by CompanyID and by EmployeeID, VendorID or RecipientID, so the
 * assertions show how child rows attach to their parents and which rows are dropped. Field values
 * are read from a Value attribute on each field element. One test sets process-wide environment
 * variables that Client.GetTransmitterControlCode reads as EFP_TCC_ plus the type, with '-'
 * changed to '_'.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using DataProviderToXmlExample;
using Xunit;

namespace DataProviderToXml.Tests
{
    public class DataProviderToXmlTests
    {
        // Exports the provider rows of a JSON text written with ' for ".
        static XDocument Export(string json, string type = "941")
        {
            // The Replace lets the JSON be written inside C# strings with single quotes. It also
            // turns any apostrophe inside a value into a double quote, so test values must not
            // contain one.
            var provider = new JsonDataProvider(json.Replace('\'', '"'));
            // The export returns the document as a byte array, which is loaded back through a
            // MemoryStream for querying.
            var xml = Syvetix.EFP.DataProviderToXml.GetXmlFile(provider, "FED", type);
            return XDocument.Load(new MemoryStream(xml));
        }

        static string Value(XDocument document, string path)
        {
            // A missing element gives null rather than throwing. This lets Value also be used to
            // check that a field was left out.
            var element = document.XPathSelectElement(path);
            return element == null ? null : (string)element.Attribute("Value");
        }

        /// <summary>
        /// Shared submitter row with CompanyID 100. Child rows in the tests use 100 to attach to
        /// it, and 200 for rows whose company is never exported.
        /// </summary>
        const string Submitter = "'Submitter': [{ 'CompanyID': 100, 'Name': 'Acme' }], ";

        [Fact]
        public void CompaniesComeSubmitterFirstWithTheirFieldsAndGroups()
        {
            // Acme (100) appears both as submitter and again in Companies after Blue. The expected
            // output has exactly two Company elements, submitter first, so the repeated row is not
            // written twice.
            var document = Export(@"{ 'Submitter': [{ 'CompanyID': 100, 'Name': 'Acme', 'CountryCode': 'US', 'StartDate': '2026-01-01',
                'MMREFPin': 'P1', 'BusinessNumber': 'BN1', 'CCRATransmitterNumber': 'T1', 'ContactName': 'Pat', 'PaidPreparerName': 'Lee',
                'ReturnSignerTitle': 'CFO', 'CreditCardType': 'V', 'PaymentMethod': 'EFT', 'LiabilityBasis': 'Q', 'Total941Wages': 5000 }],
                'Companies': [{ 'CompanyID': 200, 'Name': 'Blue' }, { 'CompanyID': 100, 'Name': 'Acme' }] }");

            var companies = document.Root.Elements("Company").ToList();
            Assert.Equal(new[] { "100", "200" }, companies.Select(c => (string)c.Attribute("CompanyID")));
            Assert.Equal("1", (string)companies[0].Attribute("IsSubmitter"));
            Assert.Null(companies[1].Attribute("IsSubmitter"));
            // The exact child list shows that CountryCode is written as cCountryCode. It also
            // shows that the remaining submitter fields appear only inside these groups, in this
            // order, and never as direct children.
            Assert.Equal(new[] { "Name", "cCountryCode", "CompanyNewHireInfo", "CompanyFederalW2Info", "CompanyCanadaInfo", "Contact", "PaidPreparer", "ReturnSigner", "PaymentInfo", "Company941Info" },
                companies[0].Elements().Select(e => e.Name.LocalName));
            Assert.Equal("US", Value(document, "//Company/cCountryCode"));
            Assert.Equal("T1", Value(document, "//CompanyCanadaInfo/CCRATransmitterNumber"));
            // PaymentInfo keeps its three fields in the order they appear in the source row.
            Assert.Equal(new[] { "CreditCardType", "PaymentMethod", "LiabilityBasis" }, companies[0].Element("PaymentInfo").Elements().Select(e => e.Name.LocalName));
            Assert.Equal("5000", Value(document, "//Company941Info/Total941Wages"));
            Assert.Equal("Blue", Value(document, "//Company[@CompanyID='200']/Name"));
        }

        [Fact]
        public void PayerInfoTakesTheTransmitterControlCodeOfTheFilingType()
        {
            // Environment variables are process-wide. Clearing EFP_TCC_941 makes the later export
            // with the default type find no code.
            Environment.SetEnvironmentVariable("EFP_TCC_1099", "TCC42");
            Environment.SetEnvironmentVariable("EFP_TCC_941", null);
            var json = "{ 'Submitter': [{ 'CompanyID': 100, 'PayerNameControl': 'ACME', 'TransmitterControlCode': 'OLD' }] }";

            var document = Export(json, "1099");
            Assert.Equal("ACME", Value(document, "//Company1099Info/PayerNameControl"));
            Assert.Equal("TCC42", Value(document, "//Company1099Info/TransmitterControlCode"));
            // Both fields move out of the Company element into Company1099Info. The code there
            // comes from the environment, not from the row's 'OLD'.
            Assert.Null(document.XPathSelectElement("/NewDataSet/Company/PayerNameControl | /NewDataSet/Company/TransmitterControlCode"));

            // For type 941 no code is set, so no TransmitterControlCode is written, and the row
            // value is not used as a fallback.
            Assert.Null(Export(json).XPathSelectElement("//Company1099Info/TransmitterControlCode"));
        }

        [Fact]
        public void FutaInfoHoldsTheStateCreditReductions()
        {
            // The CompanyID 200 row has no matching company, so only the CA reduction is expected.
            var document = Export("{ " + Submitter + @"'Company940StateCreditReductions': [{ 'CompanyID': 100, 'State': 'CA', 'FutaTaxableWages': 7000 },
                { 'CompanyID': 200, 'State': 'NY', 'FutaTaxableWages': 100 }] }");

            // The state becomes an attribute of the reduction element, while the wages stay a
            // child field read through Value.
            var reduction = document.XPathSelectElement("//Company940Info/Company940StateCreditReductions/Company940StateCreditReduction");
            Assert.Equal("CA", (string)reduction.Attribute("State"));
            Assert.Equal("7000", Value(document, "//Company940StateCreditReduction/FutaTaxableWages"));
            Assert.Single(document.XPathSelectElements("//Company940StateCreditReduction"));
        }

        [Fact]
        public void LiabilitiesPaymentsAndHistoriesComeForEachPartOfTheFilingType()
        {
            // With filing type "941-940", liabilities of types 941 and 940 are kept in row order,
            // and the 944 row is dropped. OverrideTotals rows are expected under Totals/Total.
            var document = Export("{ " + Submitter + @"'Liabilities': [{ 'CompanyID': 100, 'Jurisdiction': 'FED', 'Type': '941', 'LiabilityDate': '2026-03-31', 'LiabilityAmount': 10 },
                { 'CompanyID': 100, 'Jurisdiction': 'FED', 'Type': '940', 'LiabilityDate': '2026-03-31', 'LiabilityAmount': 20 },
                { 'CompanyID': 100, 'Jurisdiction': 'FED', 'Type': '944', 'LiabilityDate': '2026-03-31', 'LiabilityAmount': 30 }],
                'Payments': [{ 'CompanyID': 100, 'Jurisdiction': 'FED', 'Type': '940', 'PaymentDate': '2026-04-15', 'PaymentAmount': 20 }],
                'PaymentHistories': [{ 'CompanyID': 100, 'Jurisdiction': 'FED', 'Type': '941', 'PaymentDate': '2026-01-15', 'PaymentAmount': 5 }],
                'OverrideTotals': [{ 'CompanyID': 100, 'State': 'NY', 'TotalName': 'Wages', 'TotalValue': 99 }] }", "941-940");

            var liabilities = document.XPathSelectElements("//Liabilities/Liability").ToList();
            // The exact list also proves the 944 liability is absent.
            Assert.Equal(new[] { "941", "940" }, liabilities.Select(l => (string)l.Attribute("Type")));
            // Liability date and type are attributes, while the amount is a child field with a
            // Value attribute.
            Assert.Equal("2026-03-31", (string)liabilities[0].Attribute("LiabilityDate"));
            Assert.Equal("10", Value(document, "//Liability/LiabilityAmount"));
            Assert.Equal("2026-04-15", (string)document.XPathSelectElement("//Payments/Payment").Attribute("PaymentDate"));
            Assert.Equal("5", Value(document, "//PaymentHistories/PaymentHistory/PaymentAmount"));
            var total = document.XPathSelectElement("//Totals/Total");
            Assert.Equal("Wages", (string)total.Attribute("TotalName"));
            Assert.Equal("99", Value(document, "//Total/TotalValue"));
        }

        [Fact]
        public void SubmitterHasEncryptedFieldsAndParametersWithItsProviderIdInSutaInfo()
        {
            // Company 200 has no EncryptedFields or EParameters of its own. Only the submitter is
            // expected to carry them, and the ProviderID parameter's value is also copied into the
            // submitter's CompanySutaInfo.
            var document = Export(@"{ 'Submitter': [{ 'CompanyID': 100 }], 'Companies': [{ 'CompanyID': 200 }],
                'EncryptedFields': [{ 'FieldName': 'SSN', 'KeyType': 'AES' }],
                'EParameters': [{ 'Name': 'ProviderID', 'DataType': 'String', 'Value': 'PRV9' }],
                'CompaniesForState': [{ 'CompanyID': 100, 'State': 'NY', 'StateSutaID': 'S1' }, { 'CompanyID': 200, 'State': 'NY', 'StateSutaID': 'S2' }] }");

            // Each encrypted field is keyed by a FieldName attribute, and its other columns become
            // child fields.
            Assert.Equal("AES", Value(document, "//Company[@CompanyID='100']/EncryptedFields/EncryptedField[@FieldName='SSN']/KeyType"));
            var parameter = document.XPathSelectElement("//Company[@CompanyID='100']/EParameters/EParameter");
            Assert.Equal("PRV9", (string)parameter.Attribute("Value"));
            Assert.Equal("PRV9", Value(document, "//Company[@CompanyID='100']/CompanySutaInfo/ProviderID"));
            // Company 200 gets no EParameters, and its CompanySutaInfo, if any, carries no
            // ProviderID.
            Assert.Null(document.XPathSelectElement("//Company[@CompanyID='200']/EParameters"));
            Assert.Null(document.XPathSelectElement("//Company[@CompanyID='200']/CompanySutaInfo/ProviderID"));
        }

        [Fact]
        public void WorksitesAndStateAndLocalIdsAreWritten()
        {
            // One CompaniesForState row carries fields for several groups. Company 200's CA row
            // has no exported company, and the employee's WorksiteCity duplicates the worksite
            // column.
            var document = Export("{ " + Submitter + @"'Worksites': [{ 'CompanyID': 100, 'WorksiteID': 'W1', 'WorksiteCity': 'Albany' }],
                'CompaniesForState': [{ 'CompanyID': 100, 'State': 'NY', 'StateSutaID': 'S1', 'SutaRate': 2.5, 'StateW2ID': 'W2', 'Other': 'x' },
                    { 'CompanyID': 200, 'State': 'CA', 'StateSutaID': 'S9' }],
                'CompaniesForLocal': [{ 'CompanyID': 100, 'State': 'OH', 'LocalCode': 'L1', 'LocalW2ID': 'LW' }],
                'Employees': [{ 'CompanyID': 100, 'EmployeeID': 'E1', 'WorksiteCity': 'Albany', 'FirstName': 'Ann' }] }");

            Assert.Equal("Albany", Value(document, "//Worksites/Worksite[@WorksiteID='W1']/WorksiteCity"));
            var suta = document.XPathSelectElement("//CompanySutaInfo[@State='NY']");
            // Only StateSutaID and SutaRate land in CompanySutaInfo. StateW2ID and Other are not
            // written there.
            Assert.Equal(new[] { "StateSutaID", "SutaRate" }, suta.Elements().Select(e => e.Name.LocalName));
            // The CA row of company 200 is dropped, leaving a single CompanySutaInfo.
            Assert.Single(document.XPathSelectElements("//CompanySutaInfo"));
            Assert.Equal("W2", Value(document, "//CompanyStateW2Info[@State='NY']/StateW2ID"));
            // Local groups are keyed by both State and LocalCode attributes.
            Assert.Equal("LW", Value(document, "//CompanyLocalW2Info[@State='OH'][@LocalCode='L1']/LocalW2ID"));
            // WorksiteCity is not written as a child of Employee.
            Assert.Null(document.XPathSelectElement("//Employee/WorksiteCity"));
        }

        [Fact]
        public void EmployeesHaveFederalStateAndLocalParts()
        {
            // The Employees row has FederalWages 1, while the FederalEmployees row has 52000. The
            // expected output takes 52000 for FederalW2 and keeps only FirstName as a direct field
            // of Employee.
            var document = Export("{ " + Submitter + @"'Employees': [{ 'CompanyID': 100, 'EmployeeID': 'E1', 'FirstName': 'Ann', 'FederalWages': 1 }],
                'FederalEmployees': [{ 'CompanyID': 100, 'EmployeeID': 'E1', 'FirstName': 'Ann', 'FederalWages': 52000, 'Box12D': 1500, 'Box12DD': 300.5 }],
                'EmployeeForState': [{ 'CompanyID': 100, 'EmployeeID': 'E1', 'State': 'NY', 'QuarterlySutaWages': 13000, 'WeeksWorked': 13,
                    'QuarterlyStateWages': 12000, 'QuarterlyStateTax': 600, 'QuarterlyDisabilityWages': 900 }],
                'EmployeeForLocal': [{ 'CompanyID': 100, 'EmployeeID': 'E1', 'State': 'OH', 'LocalCode': 'L1', 'MunicipalityCode': 'M1',
                    'LocalWages': 800, 'ePSDCode': 'X', 'PSDCode': 'P1' }] }");

            var employee = document.XPathSelectElement("//Employees/Employee[@EmployeeID='E1']");
            // Employee child order: the own fields first, then federal, state (Suta, StateW2,
            // StateOther) and local groups.
            Assert.Equal(new[] { "FirstName", "FederalW2", "Suta", "StateW2", "StateOther", "LocalW2" }, employee.Elements().Select(e => e.Name.LocalName));
            Assert.Equal("52000", Value(document, "//FederalW2/FederalWages"));
            // Box12DD becomes an Amount with Code 'DD' under Box12. 300.5 is written with two
            // decimals as "300.50".
            Assert.Equal("300.50", (string)document.XPathSelectElement("//FederalW2/Box12/Amount[@Code='DD']").Attribute("Value"));
            // EmployeeForState is split across three groups: Suta gets QuarterlySutaWages and
            // WeeksWorked, StateW2 the state wages and tax, and StateOther the disability wages.
            Assert.Equal(new[] { "QuarterlySutaWages", "WeeksWorked" }, employee.Element("Suta").Elements().Select(e => e.Name.LocalName));
            Assert.Equal(new[] { "QuarterlyStateWages", "QuarterlyStateTax" }, employee.Element("StateW2").Elements().Select(e => e.Name.LocalName));
            Assert.Equal("900", Value(document, "//StateOther[@State='NY']/QuarterlyDisabilityWages"));
            // LocalW2 is keyed by State, LocalCode and MunicipalityCode. PSDCode is written, but
            // ePSDCode is not.
            Assert.Equal(new[] { "LocalWages", "PSDCode" }, document.XPathSelectElement("//LocalW2[@State='OH'][@LocalCode='L1'][@MunicipalityCode='M1']").Elements().Select(e => e.Name.LocalName));
        }

        [Fact]
        public void VendorFormsAreWrittenUnderTheirBoxNames()
        {
            // Each Vendor1099Misc row attaches only to the vendor with its VendorID. V2's CA row
            // must not appear under V1.
            var document = Export("{ " + Submitter + @"'Vendors': [{ 'CompanyID': 100, 'VendorID': 'V1', 'VendorName': 'Rent Co' }, { 'CompanyID': 100, 'VendorID': 'V2' }],
                'Vendor1099Miscs': [{ 'CompanyID': 100, 'VendorID': 'V1', 'State': 'NY', 'Type': '1099-MISC', 'Rents': 1200, 'Royalties': 300.50 },
                    { 'CompanyID': 100, 'VendorID': 'V2', 'State': 'CA', 'Type': '1099-MISC', 'Rents': 5 }],
                'VendorW2Gs': [{ 'CompanyID': 100, 'VendorID': 'V1', 'Type': 'W-2G', 'GrossWinnings': 2500 }] }");

            var vendor = document.XPathSelectElement("//Vendors/Vendor[@VendorID='V1']");
            Assert.Equal("Rent Co", Value(document, "//Vendor[@VendorID='V1']/VendorName"));
            var misc = vendor.Element("Form1099Misc");
            Assert.Equal("NY", (string)misc.Attribute("State"));
            // The form type loses its prefix: '1099-MISC' becomes 'MISC', and later 'W-2G' becomes
            // 'W2G'.
            Assert.Equal("MISC", (string)misc.Element("Type").Attribute("Value"));
            // Named columns are written under box names: Rents becomes Box1 and Royalties becomes
            // Box2, formatted as "300.50". The original Rents name does not appear.
            Assert.Equal("1200", (string)misc.Element("Box1").Attribute("Value"));
            Assert.Equal("300.50", (string)misc.Element("Box2").Attribute("Value"));
            Assert.Null(misc.Element("Rents"));
            Assert.Single(vendor.Elements("Form1099Misc"));
            Assert.Equal("W2G", (string)vendor.Element("FormW2G").Element("Type").Attribute("Value"));
            Assert.Equal("2500", (string)vendor.Element("FormW2G").Element("Box1").Attribute("Value"));
        }

        [Fact]
        public void RecipientsHaveTheirCanadianSlipsWithOtherInformation()
        {
            // R2's T4 row has no matching Recipient row. R1 has one slip of each kind.
            var document = Export("{ " + Submitter + @"'Recipients': [{ 'CompanyID': 100, 'RecipientID': 'R1', 'RecipientName': 'Jo' }],
                'RecipientT4s': [{ 'CompanyID': 100, 'RecipientID': 'R1', 'SlipNumber': 7, 'EmploymentIncome': 40000, 'InfoAmountT440': 120 },
                    { 'CompanyID': 100, 'RecipientID': 'R2', 'SlipNumber': 8, 'EmploymentIncome': 1 }],
                'RecipientT4As': [{ 'CompanyID': 100, 'RecipientID': 'R1', 'SlipNumber': 9, 'PensionIncome': 100 }],
                'RecipientT5s': [{ 'CompanyID': 100, 'RecipientID': 'R1', 'SlipNumber': 10, 'InterestIncome': 55 }] }");

            var recipient = document.XPathSelectElement("//Recipients/Recipient[@RecipientID='R1']");
            // Slips follow the recipient's own fields in the order T4, T4A, T5.
            Assert.Equal(new[] { "RecipientName", "CanadaT4", "CanadaT4A", "CanadaT5" }, recipient.Elements().Select(e => e.Name.LocalName));
            var t4 = recipient.Element("CanadaT4");
            Assert.Equal("7", (string)t4.Attribute("SlipNumber"));
            Assert.Equal("40000", (string)t4.Element("EmploymentIncome").Attribute("Value"));
            // InfoAmountT440 becomes InfoAmountT4 with Code '40' inside OtherInformationT4. The
            // slip number becomes an attribute.
            Assert.Equal("120", (string)t4.XPathSelectElement("OtherInformationT4/InfoAmountT4[@Code='40']").Attribute("Value"));
            Assert.Equal("100", (string)recipient.Element("CanadaT4A").Element("PensionIncome").Attribute("Value"));
            Assert.Equal("55", (string)recipient.Element("CanadaT5").Element("InterestIncome").Attribute("Value"));
        }

        [Fact]
        public void ValuesAreFormattedAndEmptyOnesWriteNoNode()
        {
            // Each column tests one formatting rule through the submitter row.
            var document = Export(@"{ 'Submitter': [{ 'CompanyID': 100, 'Midnight': '2026-03-31', 'WithTime': '2026-03-31T14:05:09',
                'OnePlace': 1200.5, 'FourPlaces': 1.2345, 'Empty': '', 'Missing': null }] }");

            // A date at midnight is written as the date only. A time of day adds " HH:mm:ss" after
            // a space.
            Assert.Equal("2026-03-31", Value(document, "//Midnight"));
            Assert.Equal("2026-03-31 14:05:09", Value(document, "//WithTime"));
            // Numbers get at least two decimals, so 1200.5 becomes "1200.50", while 1.2345 keeps
            // all four places.
            Assert.Equal("1200.50", Value(document, "//OnePlace"));
            Assert.Equal("1.2345", Value(document, "//FourPlaces"));
            // Both an empty string and a JSON null produce no element at all.
            Assert.Null(document.XPathSelectElement("//Empty"));
            Assert.Null(document.XPathSelectElement("//Missing"));
        }

        [Fact]
        public void RowsWithNothingOfTheirOwnAreLeftOut()
        {
            // Each row here has only key or attribute columns, or empty values, in the groups it
            // feeds, except the state row's QuarterlyStateWages.
            var document = Export("{ " + Submitter + @"'Liabilities': [{ 'CompanyID': 100, 'Jurisdiction': 'FED', 'Type': '941', 'LiabilityDate': '2026-03-31', 'LiabilityAmount': '' }],
                'Company940StateCreditReductions': [{ 'CompanyID': 100, 'State': 'CA', 'FutaTaxableWages': null }],
                'Employees': [{ 'CompanyID': 100, 'EmployeeID': 'E1', 'FirstName': 'Ann' }],
                'FederalEmployees': [{ 'CompanyID': 100, 'EmployeeID': 'E1', 'FirstName': 'Ann' }],
                'EmployeeForState': [{ 'CompanyID': 100, 'EmployeeID': 'E1', 'State': 'NY', 'QuarterlySutaWages': '', 'QuarterlyStateWages': 10 }] }");

            // A liability whose only field, the amount, is empty is dropped, even though its date
            // and type are set.
            Assert.Empty(document.XPathSelectElements("//Liabilities/Liability"));
            Assert.Empty(document.XPathSelectElements("//Company940StateCreditReduction"));
            // FederalEmployees repeats only FirstName, so no FederalW2 group is written.
            Assert.Null(document.XPathSelectElement("//FederalW2"));
            // Suta's one value is empty, so Suta is left out. StateW2 still appears because
            // QuarterlyStateWages is 10.
            Assert.Null(document.XPathSelectElement("//Employee/Suta"));
            Assert.NotNull(document.XPathSelectElement("//Employee/StateW2"));
        }
    }
}
