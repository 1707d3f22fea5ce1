/*
 * Serializes the data an IDataProvider exposes for a set of companies into one indented UTF-8 XML
 * document and returns it as a byte array. GetXmlFile opens the root element and, for each
 * submitter row, calls WriteCompany for that submitter and then for every other company.
 * WriteCompany reads the company dictionary and many per-company provider queries, and emits
 * nested elements through the small writer helpers. GetFormattedString turns every value into
 * text, and by returning null it decides which values are dropped. Provider rows are
 * Dictionary<string, object> instances, and several steps rename or add keys in those dictionaries
 * in place before they are written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using Evolution.EFP.Export.DataProvider;
using System.Diagnostics;

namespace Syvetix.EFP
{
    /// <summary>
    /// Holds no state apart from the two conversion tables. Every helper takes the XmlTextWriter as
    /// a parameter, so elements must be opened and closed in strict nesting order across calls, and
    /// attributes must be written while the current start tag is still open.
    /// </summary>
    public static class DataProviderToXml
    {
        /// <summary>
        /// Builds the whole document in memory. jurisdiction is passed through to the liability,
        /// payment and payment history queries. type is split into sub-types for those queries and
        /// is also passed whole to the transmitter code lookup. With no submitter rows, the result
        /// holds only an empty NewDataSet element after the XML declaration.
        /// </summary>
        public static byte[] GetXmlFile(IDataProvider dataProvider, string jurisdiction, string type)
        {
            using (var memoryStream = new MemoryStream())
            {
                // Encoding.UTF8 governs the bytes written to the stream and the encoding named in
                // the declaration that WriteStartDocument emits.
                using (var writer = new XmlTextWriter(memoryStream, Encoding.UTF8))
                {
                    // Indentation only takes effect together with Formatting.Indented, set on the
                    // next line; each nesting level is indented by two spaces.
                    writer.Indentation = 2;
                    writer.Formatting = Formatting.Indented;
                    writer.WriteStartDocument();
                    writer.WriteStartElement("NewDataSet");

                    // Each submitter starts its own run of Company elements. With two submitter
                    // rows, every non-submitter company is therefore written twice, once after
                    // each submitter.
                    foreach (var submitter in dataProvider.Submitter)
                    {
                        // The dictionary returned by Submitter is changed in place. WriteCompany
                        // then sees IsSubmitter "1", emits the IsSubmitter attribute and writes
                        // the submitter-only sections.
                        if (!submitter.ContainsKey("IsSubmitter"))
                        {
                            submitter.Add("IsSubmitter", "1");
                        }
                        else
                        {
                            submitter["IsSubmitter"] = "1";
                        }

                        // The submitter is always written first in its run, so its Company element
                        // precedes those of the other companies.
                        WriteCompany(writer, dataProvider, jurisdiction, type, submitter);

                        foreach (var otherCompany in dataProvider.Companies)
                        {
                            // Companies are compared by the string form of CompanyID, so a
                            // submitter that also appears in Companies is not written twice within
                            // its run. A row lacking CompanyID throws KeyNotFoundException here.
                            if (otherCompany["CompanyID"].ToString() != submitter["CompanyID"].ToString())
                            {
                                WriteCompany(writer, dataProvider, jurisdiction, type, otherCompany);
                            }
                        }
                    }

                    // Only the root element is closed explicitly. Flush pushes the writer's
                    // buffered text into the stream before ToArray copies it out; without it the
                    // array could lack the end of the document.
                    writer.WriteEndElement();
                    writer.Flush();
                    return memoryStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Emits an element named after the column, with the text in a Value attribute, when the
        /// dictionary has the key and its value formats to non-null text. Absent keys, null values
        /// and empty strings produce nothing, so callers can name any column without checking
        /// first.
        /// </summary>
        static void WriteValueNode(XmlTextWriter writer, string name, Dictionary<string, object> data)
        {
            if (data.ContainsKey(name))
            {
                var value = data[name];

                var valueString = GetFormattedString(value);
                if (valueString == null)
                {
                    return;
                }

                writer.WriteStartElement(name);
                writer.WriteAttributeString("Value", valueString);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Variant for a value already in hand, used for additionalInfo entries, the transmitter
        /// code and pre-formatted vendor form fields. Names that IsNullOrWhiteSpace reports are
        /// skipped. Text that was already formatted passes through GetFormattedString unchanged,
        /// except empty text, which becomes null and is dropped.
        /// </summary>
        static void WriteValueNode(XmlTextWriter writer, string name, object value)
        {
            if (!name.IsNullOrWhiteSpace())
            {
                var valueString = GetFormattedString(value);
                if (valueString == null)
                {
                    return;
                }

                writer.WriteStartElement(name);
                writer.WriteAttributeString("Value", valueString);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Returns null for anything that should not be written: a null value, or a value whose
        /// text is empty. ToString and the format strings are called without a culture argument, so
        /// numbers and dates follow the current culture.
        /// </summary>
        static string GetFormattedString(object value)
        {
            if (value == null)
            {
                return null;
            }

            var valueString = value.ToString();

            // A DateTime at exactly 00:00:00 prints in yyyy-MM-dd form only, while one at 08:30:00
            // prints as yyyy-MM-dd HH:mm:ss. Milliseconds are ignored both in this test and in the
            // output.
            if (value is DateTime)
            {
                var valueDateTime = (DateTime)value;
                if (valueDateTime.Hour == 0 && valueDateTime.Minute == 0 && valueDateTime.Second == 0)
                {
                    valueString = valueDateTime.ToString("yyyy-MM-dd");
                }
                else
                {
                    valueString = valueDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                }
            }
            else if (value is Decimal)
            {
                var valueDecimal = (Decimal)value;
                // Decimals with at most two significant decimal places are padded to exactly two.
                // For example, 12.5 times 100 is 1250, which has no fraction, so it prints
                // "12.50", and 3 prints "3.00". By contrast, 1.234 gives 123.4 and keeps its own
                // ToString text "1.234". A decimal above about 7.9e26 overflows on the
                // multiplication and throws OverflowException.
                if ((valueDecimal * 100) % 1 == 0)
                {
                    valueString = valueDecimal.ToString("f2");
                }
            }

            // Empty text is treated like null, so an empty string column never produces an element
            // or an attribute.
            if (valueString.Length == 0)
            {
                return null;
            }

            return valueString;
        }

        /// <summary>
        /// Attribute counterpart of WriteValueNode, with the same null and empty rules. It must be
        /// called before any child element of the current element has been written.
        /// </summary>
        static void WriteAttribute(XmlTextWriter writer, string name, Dictionary<string, object> data)
        {
            if (data.ContainsKey(name))
            {
                var value = data[name];

                var valueString = GetFormattedString(value);
                if (valueString == null)
                {
                    return;
                }

                writer.WriteAttributeString(name, valueString);
            }
        }

        /// <summary>
        /// Writes one Company element. The CompanyID and IsSubmitter attributes come first because
        /// attributes cannot follow child elements. Then come the loose value nodes, the grouped
        /// info elements, and the per-company provider collections in a fixed order. data must
        /// contain CompanyID. The method renames CountryCode in data in place.
        /// </summary>
        static void WriteCompany(XmlTextWriter writer, IDataProvider dataProvider, string jurisdiction, string type, Dictionary<string, object> data)
        {
            writer.WriteStartElement("Company");
            // companyId is the string that filters every per-company provider query below and
            // every row match against CompanyID.
            var companyId = data["CompanyID"].ToString();
            writer.WriteAttributeString("CompanyID", companyId);

            var isSubmitter = false;
            if (data.ContainsKey("IsSubmitter") && data["IsSubmitter"].ToString() == "1")
            {
                writer.WriteAttributeString("IsSubmitter", "1");
                isSubmitter = true;
            }

            // keys starts as the columns already written as attributes. The same variable is later
            // reassigned to the attribute column list of each section in turn.
            var keys = new List<string> { "CompanyID", "IsSubmitter" };

            // Columns named in these lists are kept out of the loose company nodes and are written
            // only inside their group element. The prefix test below does the same for Contact,
            // Credit, Payment, PaidPreparer, ReturnSigner, Liability and CCRATrans columns.
            var nodesFor941 = new List<string> {
                "Total941Employees", "Total941Wages", "Total941IncomeTaxWithheld", "NotSubjectToIndicator", "TaxableSocialSecurityWages",
                "TaxableSocialSecurityTips", "TaxableMedicareWagesTips", "TaxDueOnUnreportedTips", "FractionOfCentsAdjustment", "SickPayAdjustment",
                "OtherAdjustment", "Total941Deposits", "ApplyToNextIndicator", "RefundIndicator", "DepositStateCode", "MinimusExceptionIndicator",
                "MonthlyDepositorIndicator", "SemiweeklyDepositorIndicator", "FirstMonthLiability", "SecondMonthLiability", "ThirdMonthLiability",
                "Final941ReturnIndicator", "FinalWagesPaidDate", "CobraPayments", "TotalCobraRecipients", "SeasonalEmployerIndicator",
                "HIREQualEmployeesFirstPaidQtr", "HIREQualEmployeesPaidQtr", "HIREexemptWagesPaidQtr", "HIREQualEmployeesPaidMar19",
                "HIREQualEmployeesFirstPaidMar19", "HIREexemptWagesPaidMar19", "IncomeTaxWithheldTaxAdjustment", "AdvancedEICPayments",
                "SocialSecurityTaxRate", "MedicareTaxRate", "ThirdPartyDesigneeIndicator", "ThirdPartyDesigneeName", "ThirdPartyDesigneePhone",
                "ThirdPartyDesigneePin"};

            var nodesFor940 = new List<string> {
                "TotalPayments", "ExemptPayments", "PaymentsMoreThan7000", "QuarterFUTALiability1", "QuarterFUTALiability2", "QuarterFUTALiability3",
                "QuarterFUTALiability4", "FUTAAmendedIndicator", "FUTASuccessorEmployerIndicator", "FUTANoPaymentsIndicator", "FUTAFringeBenefitsIndicator",
                "FUTAGroupTermLifeIndicator", "FUTARetirementIndicator", "FUTADependentCareIndicator", "FUTAOtherIndicator", "FUTATaxAllIncrease",
                "FUTATaxSomeIncrease", "TotalDeposits", "SendARefundIndicator", "ApplyToNextReturnIndicator", "DesigneeIndicator", "DesigneeName",
                "DesigneePin", "DesigneePhone", "DesigneePhoneExt", "UnemploymentContributionsToOneStateIndicator", "UnemploymentContributionsByJan31Indicator",
                "FUTATaxableSUTAIndicator", "WagesPaidInNYIndicator", "Final940ReturnIndicator", "AmendedReturnIndicator", "CreditReductionNY",
                "FutaWagesBeforeJuly", "FutaWagesAfterJune", "FutaTaxBeforeJuly", "FutaTaxAfterJune"};

            var nodesForNewHire = new List<string> { "StartDate", "EndDate", "IowaEINSuffix", "HealthInsuranceAvailableWaitingPeriod", "BatchNumber" };

            var nodesForFederalW2 = new List<string> {
                "MMREFPin", "ResubIndicator", "SoftwareCode", "EmploymentCode", "orEmploymentCode", "EstablishmentNumber", "orEstablishmentNumber",
                "LimitedLiabilityIndicator", "AgentIndicatorCode", "AgentForEIN", "OtherEIN", "TaxJurisdictionCode", "CompanyThirdPartySickPayIndicator",
                "orCompanyThirdPartySickPayIndicator", "RequesterIDCode"};

            var nodesFor1099 = new List<string> {
                "TransmitterControlCode", "ReplacementAlphaCharacters", "DefaultPayerOfficeCode", "PayerNameControl", "LastYearIndicator",
                "DefaultProRateIndicator", "EINType", "PaymentSettlementEntityIndicator", "ElectronicPaymentFacilitatorIndicator"};

            var nodesForCanada = new List<string> {
                "BusinessNumber", "SubmissionReferenceID", "ReportTypeCode", "ProprietorSIN1", "ProprietorSIN2", "PensionPlanRegistrationNumber1",
                "PensionPlanRegistrationNumber2", "PensionPlanRegistrationNumber3", "cTransitNumber"};

            // The rename runs before any column is written, so CountryCode appears among the loose
            // nodes as cCountryCode.
            ConvertCompanyFields(data);

            // Every remaining column becomes a direct child node of Company, in dictionary
            // enumeration order, before any group element.
            foreach (string key in data.Keys)
            {
                if (!keys.Contains(key) && !nodesFor940.Contains(key) && !nodesFor941.Contains(key) && !nodesForNewHire.Contains(key)
                    && !nodesForFederalW2.Contains(key) && !nodesForCanada.Contains(key) && !nodesFor1099.Contains(key))
                {
                    if (!key.StartsWith("Contact") && !key.StartsWith("Credit") && !key.StartsWith("Payment") && !key.StartsWith("PaidPreparer")
                        && !key.StartsWith("ReturnSigner") && !key.StartsWith("Liability") && !key.StartsWith("CCRATrans"))
                    {
                        WriteValueNode(writer, key, data);
                    }
                }
            }

            // A group element appears only when data has at least one of its columns. If all such
            // values are null or empty, the element is still written, but empty.
            WriteGroupNode(writer, data, "CompanyNewHireInfo", key => nodesForNewHire.Contains(key));
            WriteGroupNode(writer, data, "CompanyFederalW2Info", key => nodesForFederalW2.Contains(key));

            // Company1099Info is written when any 1099 column exists. The TransmitterControlCode
            // from data is skipped and replaced by the value fetched through
            // EFPCommon.EFPWebService.Client for the full, unsplit type string. If that value
            // comes back null or empty, no node is written for it.
            if (data.Any(k => nodesFor1099.Contains(k.Key)))
            {
                writer.WriteStartElement("Company1099Info");
                foreach (string key in data.Keys)
                {
                    if (nodesFor1099.Contains(key) && key != "TransmitterControlCode")
                    {
                        WriteValueNode(writer, key, data);
                    }
                }
                WriteValueNode(writer, "TransmitterControlCode", EFPCommon.EFPWebService.Client.GetTransmitterControlCode(type));
                writer.WriteEndElement();
            }

            // Canada info gathers the listed Canada columns plus every column that starts with
            // CCRATrans; the loose-node loop excluded those by prefix.
            WriteGroupNode(writer, data, "CompanyCanadaInfo", key => nodesForCanada.Contains(key) || key.StartsWith("CCRATrans"));
            WriteGroupNode(writer, data, "Contact", key => key.StartsWith("Contact"));
            WriteGroupNode(writer, data, "PaidPreparer", key => key.StartsWith("PaidPreparer"));
            WriteGroupNode(writer, data, "ReturnSigner", key => key.StartsWith("ReturnSigner"));

            // PaymentInfo takes the columns that start with Credit, Payment or Liability, except
            // those already in the 940 or 941 lists. For example, PaymentsMoreThan7000 and
            // CreditReductionNY match a prefix but are written only under Company940Info.
            if (data.Keys.Any(key => key.StartsWith("Credit") || key.StartsWith("Payment") || key.StartsWith("Liability")))
            {
                writer.WriteStartElement("PaymentInfo");
                foreach (string key in data.Keys.Where(s => s.StartsWith("Credit") || s.StartsWith("Payment") || s.StartsWith("Liability")))
                {
                    if (!nodesFor940.Contains(key) && !nodesFor941.Contains(key))
                    {
                        WriteValueNode(writer, key, data);
                    }
                }
                writer.WriteEndElement();
            }

            // Written after PaymentInfo and before Company940Info; like the other groups, it
            // appears only when a 941 column exists.
            WriteGroupNode(writer, data, "Company941Info", key => nodesFor941.Contains(key));

            // The 940 element is also written when the company has state credit reduction rows but
            // no 940 columns. The provider is queried once here for the test and again below for
            // the rows.
            var hasStateCreditReductions = dataProvider.Company940StateCreditReductions(companyId).Any();
            if (data.Any(k => nodesFor940.Contains(k.Key)) || hasStateCreditReductions)
            {
                writer.WriteStartElement("Company940Info");
                foreach (string key in data.Keys)
                {
                    if (nodesFor940.Contains(key))
                    {
                        WriteValueNode(writer, key, data);
                    }
                }

                if (hasStateCreditReductions)
                {
                    writer.WriteStartElement("Company940StateCreditReductions");
                    // Each reduction gets a State attribute and is written only when
                    // FutaTaxableWages formats to non-null text. Its other columns become value
                    // nodes. WriteNodesWithData never writes CompanyID as an attribute.
                    keys = new List<string> { "CompanyID", "State" };
                    foreach (var reduction in dataProvider.Company940StateCreditReductions(companyId))
                    {
                        WriteNodesWithData(writer, reduction, "Company940StateCreditReduction", keys, new[] { "FutaTaxableWages" });
                    }
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }

            // A hyphenated type is split into sub-types that are queried one by one; "A-B", for
            // example, yields A and then B. A type without a hyphen is queried as it is.
            var types = new List<string>();
            if (type.Contains("-"))
            {
                foreach (string subType in type.Split('-'))
                {
                    types.Add(subType);
                }
            }
            else
            {
                types.Add(type);
            }

            // Each collection becomes a group element of rows. Each row carries Jurisdiction,
            // Type, SubType and its date column as attributes, and is skipped when its amount
            // column formats to null. The trailing null is passed to the provider unchanged.
            WriteTypedRows(writer, types, subType => dataProvider.Liabilities(companyId, jurisdiction, subType, null), "Liabilities", "Liability", "LiabilityDate", "LiabilityAmount");
            WriteTypedRows(writer, types, subType => dataProvider.Payments(companyId, jurisdiction, subType, null), "Payments", "Payment", "PaymentDate", "PaymentAmount");
            WriteTypedRows(writer, types, subType => dataProvider.PaymentHistories(companyId, jurisdiction, subType, null), "PaymentHistories", "PaymentHistory", "PaymentDate", "PaymentAmount");

            // Override totals become Total elements with State and TotalName attributes. Each is
            // written only when TotalValue formats to non-null text.
            if (dataProvider.OverrideTotals(companyId).Any())
            {
                writer.WriteStartElement("Totals");
                keys = new List<string> { "CompanyID", "State", "TotalName" };
                foreach (var total in dataProvider.OverrideTotals(companyId))
                {
                    WriteNodesWithData(writer, total, "Total", keys, new[] { "TotalValue" });
                }
                writer.WriteEndElement();
            }

            // providerId is captured only for the submitter, so only the submitter's
            // CompanySutaInfo rows get a ProviderID node.
            string providerId = null;
            if (isSubmitter)
            {
                // The EncryptedFields and EParameters sections are written only under the
                // submitter's Company element; neither provider collection is filtered by
                // companyId. An EncryptedField needs a non-null KeyType and carries FieldName as
                // its attribute.
                if (dataProvider.EncryptedFields.Any())
                {
                    writer.WriteStartElement("EncryptedFields");
                    keys = new List<string> { "FieldName" };
                    foreach (var encryptedField in dataProvider.EncryptedFields)
                    {
                        WriteNodesWithData(writer, encryptedField, "EncryptedField", keys, new[] { "KeyType" });
                    }
                    writer.WriteEndElement();
                }

                if (dataProvider.EParameters.Any())
                {
                    writer.WriteStartElement("EParameters");
                    foreach (var parameter in dataProvider.EParameters)
                    {
                        writer.WriteStartElement("EParameter");
                        // Name and DataType are read without a key check, so every EParameter row
                        // needs both. Value is optional, and its raw ToString text is used without
                        // GetFormattedString.
                        writer.WriteAttributeString("Name", parameter["Name"].ToString());
                        writer.WriteAttributeString("DataType", parameter["DataType"].ToString());
                        writer.WriteAttributeString("Value", parameter.ContainsKey("Value") ? parameter["Value"].ToString() : null);
                        writer.WriteEndElement();

                        // The ProviderID parameter's Value is cast to string, so it must hold a
                        // string.
                        if ((string)parameter["Name"] == "ProviderID")
                        {
                            providerId = (string)parameter["Value"];
                        }
                    }
                    writer.WriteEndElement();
                }
            }

            // worksiteColumns collects the union of non-key column names across all worksite rows.
            // Employee rows are later written without these columns, because they belong to the
            // Worksite elements.
            var worksiteColumns = new List<string>();
            if (dataProvider.Worksites(companyId).Any())
            {
                writer.WriteStartElement("Worksites");
                keys = new List<string> { "CompanyID", "WorksiteID" };
                foreach (var worksite in dataProvider.Worksites(companyId))
                {
                    foreach (string key in worksite.Keys)
                    {
                        if (!keys.Contains(key) && !worksiteColumns.Contains(key))
                        {
                            worksiteColumns.Add(key);
                        }
                    }
                    // No column is required for worksites. Every row is written with a WorksiteID
                    // attribute and all its other columns as value nodes.
                    WriteNodesWithData(writer, worksite, "Worksite", keys);
                }
                writer.WriteEndElement();
            }

            // All state rows are fetched, and this loop keeps only those whose CompanyID matches.
            foreach (var companyState in dataProvider.CompaniesForState(null))
            {
                if (companyState["CompanyID"].ToString() == companyId)
                {
                    keys = new List<string> { "State" };
                    var containsColumns = new List<string> { "Suta" };
                    List<KeyValuePair<string, object>> additionalInfo = null;
                    if (providerId != null)
                    {
                        additionalInfo = new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("ProviderID", providerId) };
                    }
                    // CompanySutaInfo carries only columns whose names contain "Suta", such as
                    // StateSutaID, and is written only when StateSutaID has a value.
                    // CompanyStateW2Info below does the same for StateW2ID. Both use State as
                    // their attribute.
                    WriteNodesWithData(writer, companyState, "CompanySutaInfo", keys, new[] { "StateSutaID" }, null, containsColumns, additionalInfo);

                    containsColumns = new List<string> { "StateW2ID" };
                    WriteNodesWithData(writer, companyState, "CompanyStateW2Info", keys, new[] { "StateW2ID" }, null, containsColumns);
                }
            }

            // Local rows are filtered the same way. A row is written only when LocalW2ID has a
            // value, with State and LocalCode as attributes.
            foreach (var companyLocal in dataProvider.CompaniesForLocal(null, null))
            {
                if (companyLocal["CompanyID"].ToString() == companyId)
                {
                    keys = new List<string> { "State", "LocalCode" };
                    var containsColumns = new List<string> { "LocalW2ID" };
                    WriteNodesWithData(writer, companyLocal, "CompanyLocalW2Info", keys, new[] { "LocalW2ID" }, null, containsColumns);
                }
            }

            // timings records, for each employee, the counts of state and local rows and the
            // elapsed write times measured by the three stopwatches.
            var timings = new List<EmployeeTimingInfo>();
            if (dataProvider.Employees(companyId).Any())
            {
                writer.WriteStartElement("Employees");
                foreach (var employee in dataProvider.Employees(companyId))
                {
                    var employeeWatch = new Stopwatch();
                    employeeWatch.Start();

                    writer.WriteStartElement("Employee");
                    var employeeId = employee["EmployeeID"].ToString();
                    writer.WriteAttributeString("EmployeeID", employeeId);

                    keys = new List<string> { "CompanyID", "EmployeeID" };
                    var employeeColumns = new List<string>();
                    // The loose employee nodes exclude worksite columns, the fixed federal columns
                    // and any Box12 column. The names actually written are kept in employeeColumns
                    // so the FederalW2 section does not repeat them.
                    foreach (string key in employee.Keys)
                    {
                        if (!keys.Contains(key) && !worksiteColumns.Contains(key) && !EmployeeFederalColumns.Contains(key) && !key.StartsWith("Box12"))
                        {
                            employeeColumns.Add(key);
                            WriteValueNode(writer, key, employee);
                        }
                    }

                    // FederalEmployees is queried once per employee and scanned for the first row
                    // with the same EmployeeID. The break after writing means later matching rows
                    // are ignored.
                    foreach (var federal in dataProvider.FederalEmployees(companyId))
                    {
                        if (federal["EmployeeID"].ToString() == employeeId)
                        {
                            // If the federal row has no more columns than those already accounted
                            // for, the count test skips FederalW2. For example, 2 key columns plus
                            // 10 employee columns plus 3 worksite columns make 15, so a federal
                            // row with 15 columns writes nothing.
                            if (keys.Count + employeeColumns.Count + worksiteColumns.Count >= federal.Keys.Count)
                            {
                                break;
                            }

                            var box12Amounts = new Dictionary<string, string>();
                            writer.WriteStartElement("FederalW2");
                            foreach (string key in federal.Keys)
                            {
                                if (!keys.Contains(key) && !employeeColumns.Contains(key) && !worksiteColumns.Contains(key))
                                {
                                    // Box12 columns are collected by the suffix after Box12;
                                    // Box12D holding 150.00, for example, becomes code D with
                                    // amount "150.00". Codes are distinct because dictionary keys
                                    // are, so Add cannot collide. Null or empty amounts are
                                    // dropped.
                                    if (key.StartsWith("Box12"))
                                    {
                                        var code = key.Substring("Box12".Length);
                                        var amount = GetFormattedString(federal[key]);
                                        if (amount != null)
                                        {
                                            box12Amounts.Add(code, amount);
                                        }
                                    }
                                    else
                                    {
                                        WriteValueNode(writer, key, federal);
                                    }
                                }
                            }

                            // The Box12 wrapper is always written inside FederalW2, even when no
                            // code had an amount.
                            writer.WriteStartElement("Box12");
                            foreach (string code in box12Amounts.Keys)
                            {
                                writer.WriteStartElement("Amount");
                                writer.WriteAttributeString("Code", code);
                                writer.WriteAttributeString("Value", box12Amounts[code]);
                                writer.WriteEndElement();
                            }
                            writer.WriteEndElement();
                            writer.WriteEndElement();
                            break;
                        }
                    }

                    var stateCount = 0;
                    var stateWatch = new Stopwatch();
                    stateWatch.Start();
                    // Each state row can yield up to three elements, each with a State attribute
                    // and each gated by its own required columns. The name tests are substring
                    // matches, so QuarterlySutaTips contains "Suta" and can be written under both
                    // Suta and StateOther.
                    foreach (var employeeState in dataProvider.EmployeeForState(companyId, employeeId, null))
                    {
                        keys = new List<string> { "State" };
                        var containsColumns = new List<string> { "Suta", "Worked", "Taxable" };
                        WriteNodesWithData(writer, employeeState, "Suta", keys, new[] { "QuarterlySutaWages", "AnnualSutaWages" }, null, containsColumns);

                        containsColumns = new List<string> { "StateWages", "StateTax" };
                        WriteNodesWithData(writer, employeeState, "StateW2", keys, new[] { "QuarterlyStateWages", "AnnualStateWages" }, null, containsColumns);

                        containsColumns = new List<string> { "Disability", "QuarterlyEducationalWages", "QuarterlySutaTips" };
                        WriteNodesWithData(writer, employeeState, "StateOther", keys, new[] { "QuarterlyDisabilityWages", "QuarterlyEducationalWages", "QuarterlySutaTips" }, null, containsColumns);

                        stateCount++;
                    }
                    stateWatch.Stop();

                    var localCount = 0;
                    var localWatch = new Stopwatch();
                    localWatch.Start();
                    foreach (var employeeLocal in dataProvider.EmployeeForLocal(companyId, employeeId, null, null, null))
                    {
                        // LocalW2 needs a LocalCode value, which also appears as an attribute.
                        // ePSDCode, cPSDCode and wPSDCode contain "PSDCode", so they are excluded
                        // explicitly; other columns containing "PSDCode" still pass.
                        keys = new List<string> { "State", "LocalCode", "MunicipalityCode" };
                        var containsColumns = new List<string> { "LocalWages", "LocalTax", "LocalityName", "PSDCode" };
                        var excludeColumns = new List<string> { "ePSDCode", "cPSDCode", "wPSDCode" };
                        WriteNodesWithData(writer, employeeLocal, "LocalW2", keys, new[] { "LocalCode" }, excludeColumns, containsColumns);
                        localCount++;
                    }
                    localWatch.Stop();

                    writer.WriteEndElement();
                    employeeWatch.Stop();

                    timings.Add(new EmployeeTimingInfo
                    {
                        EmployeeID = employeeId,
                        StateCount = stateCount,
                        LocalCount = localCount,
                        TotalEmployeeWriteTime = employeeWatch.Elapsed,
                        TotalStateWriteTime = stateWatch.Elapsed,
                        TotalLocalWriteTime = localWatch.Elapsed
                    });
                }
                writer.WriteEndElement();
            }

            // Each Vendor element carries VendorID as its attribute. vendorColumns holds
            // CompanyID, VendorID and every column written on the Vendor element, so form rows
            // that repeat those columns do not write them again.
            if (dataProvider.Vendors(companyId).Any())
            {
                writer.WriteStartElement("Vendors");
                foreach (var vendor in dataProvider.Vendors(companyId))
                {
                    writer.WriteStartElement("Vendor");
                    var vendorId = vendor["VendorID"].ToString();
                    writer.WriteAttributeString("VendorID", vendorId);

                    keys = new List<string> { "CompanyID", "VendorID" };
                    var vendorColumns = new List<string> { "CompanyID", "VendorID" };
                    foreach (string key in vendor.Keys)
                    {
                        if (!keys.Contains(key))
                        {
                            vendorColumns.Add(key);
                            WriteValueNode(writer, key, vendor);
                        }
                    }

                    // 1099-S and 1098 forms get an empty attribute list, and the other forms take
                    // State as an attribute. Each call fetches the company's full list for one
                    // form kind and filters it by VendorID, so the provider is queried once per
                    // vendor per form kind.
                    var stateKeys = new List<string> { "State" };
                    var noKeys = new List<string>();

                    WriteVendorForms(writer, dataProvider.Vendor1099Miscs(companyId, null), vendorId, "Form1099Misc", stateKeys, vendorColumns);
                    WriteVendorForms(writer, dataProvider.Vendor1099Divs(companyId, null), vendorId, "Form1099Div", stateKeys, vendorColumns);
                    WriteVendorForms(writer, dataProvider.Vendor1099Ints(companyId, null), vendorId, "Form1099Int", stateKeys, vendorColumns);
                    WriteVendorForms(writer, dataProvider.Vendor1099Oids(companyId, null), vendorId, "Form1099Oid", stateKeys, vendorColumns);
                    WriteVendorForms(writer, dataProvider.Vendor1099Patrs(companyId, null), vendorId, "Form1099Patr", stateKeys, vendorColumns);
                    WriteVendorForms(writer, dataProvider.Vendor1099Ks(companyId, null), vendorId, "Form1099K", stateKeys, vendorColumns);
                    WriteVendorForms(writer, dataProvider.Vendor1099Rs(companyId, null), vendorId, "Form1099R", stateKeys, vendorColumns);
                    WriteVendorForms(writer, dataProvider.Vendor1099Bs(companyId, null), vendorId, "Form1099B", stateKeys, vendorColumns);
                    WriteVendorForms(writer, dataProvider.VendorW2Gs(companyId, null), vendorId, "FormW2G", stateKeys, vendorColumns);
                    WriteVendorForms(writer, dataProvider.Vendor1099Ss(companyId), vendorId, "Form1099S", noKeys, vendorColumns);
                    WriteVendorForms(writer, dataProvider.Vendor1098Cs(companyId), vendorId, "Form1098C", noKeys, vendorColumns);
                    WriteVendorForms(writer, dataProvider.Vendor1098Es(companyId), vendorId, "Form1098E", noKeys, vendorColumns);
                    WriteVendorForms(writer, dataProvider.Vendor1098Ts(companyId), vendorId, "Form1098T", noKeys, vendorColumns);

                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }

            // Recipients follow the vendor pattern: recipient columns are written once on
            // Recipient and excluded from its Canadian slip elements.
            if (dataProvider.Recipients(companyId).Any())
            {
                writer.WriteStartElement("Recipients");
                foreach (var recipient in dataProvider.Recipients(companyId))
                {
                    writer.WriteStartElement("Recipient");
                    var recipientId = recipient["RecipientID"].ToString();
                    writer.WriteAttributeString("RecipientID", recipientId);

                    keys = new List<string> { "CompanyID", "RecipientID" };
                    var recipientColumns = new List<string> { "CompanyID", "RecipientID" };
                    foreach (string key in recipient.Keys)
                    {
                        if (!keys.Contains(key))
                        {
                            recipientColumns.Add(key);
                            WriteValueNode(writer, key, recipient);
                        }
                    }

                    // Each slip kind is fetched per recipient and filtered by RecipientID inside
                    // WriteRecipientSlips.
                    WriteRecipientSlips(writer, dataProvider.RecipientT4s(companyId), recipientId, "T4", recipientColumns);
                    WriteRecipientSlips(writer, dataProvider.RecipientT4As(companyId), recipientId, "T4A", recipientColumns);
                    WriteRecipientSlips(writer, dataProvider.RecipientT5s(companyId), recipientId, "T5", recipientColumns);

                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes a wrapper element holding one value node for each column that include accepts, in
        /// dictionary order. Nothing is written when no column matches.
        /// </summary>
        static void WriteGroupNode(XmlTextWriter writer, Dictionary<string, object> data, string nodeName, Func<string, bool> include)
        {
            if (data.Keys.Any(include))
            {
                writer.WriteStartElement(nodeName);
                foreach (string key in data.Keys.Where(include))
                {
                    WriteValueNode(writer, key, data);
                }
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Checks the sub-types for rows first, so the group element is opened only when at least
        /// one row exists. The || short-circuits, so sub-types after the first non-empty one are
        /// not queried in that pass. getRows is called again for every sub-type while writing.
        /// </summary>
        static void WriteTypedRows(XmlTextWriter writer, List<string> types, Func<string, IEnumerable<Dictionary<string, object>>> getRows, string groupNodeName, string nodeName, string dateKey, string amountKey)
        {
            var hasRows = false;
            foreach (string subType in types)
            {
                hasRows = hasRows || getRows(subType).Any();
            }

            if (hasRows)
            {
                writer.WriteStartElement(groupNodeName);
                foreach (string subType in types)
                {
                    // The identifying columns become attributes and are not repeated as value
                    // nodes. CompanyID is left out of both.
                    var keys = new List<string> { "CompanyID", "Jurisdiction", "Type", "SubType", dateKey };
                    foreach (var row in getRows(subType))
                    {
                        WriteNodesWithData(writer, row, nodeName, keys, new[] { amountKey });
                    }
                }
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes one element per form row whose VendorID matches. Convert1099Fields renames the
        /// row in place first. Columns listed in attributeKeys become attributes, and the rest,
        /// minus vendor columns, become value nodes of their already formatted text.
        /// </summary>
        static void WriteVendorForms(XmlTextWriter writer, IEnumerable<Dictionary<string, object>> forms, string vendorId, string nodeName, List<string> attributeKeys, List<string> vendorColumns)
        {
            foreach (var form in forms)
            {
                // Forms from the company's other vendors are skipped. Every form row must have a
                // VendorID, or the lookup throws KeyNotFoundException.
                if (form["VendorID"].ToString() == vendorId)
                {
                    // Renaming happens before any column is written, so the element carries the
                    // box names from ten99ConversionMapping.
                    Convert1099Fields(form);
                    writer.WriteStartElement(nodeName);
                    foreach (string key in form.Keys)
                    {
                        var value = GetFormattedString(form[key]);
                        if (attributeKeys.Contains(key))
                        {
                            writer.WriteAttributeString(key, value);
                        }
                        else if (!vendorColumns.Contains(key))
                        {
                            WriteValueNode(writer, key, value);
                        }
                    }
                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Writes one element, named Canada plus the slip code, per matching slip, with SlipNumber
        /// as its attribute. Columns that begin with InfoAmount plus the code are gathered by
        /// suffix into the OtherInformation element. For example, with code T4A, column
        /// InfoAmountT4A105 becomes an InfoAmountT4A element with Code 105. The wrapper is written
        /// even when it is empty.
        /// </summary>
        static void WriteRecipientSlips(XmlTextWriter writer, IEnumerable<Dictionary<string, object>> slips, string recipientId, string slipCode, List<string> recipientColumns)
        {
            var infoPrefix = "InfoAmount" + slipCode;

            foreach (var slip in slips)
            {
                if (slip["RecipientID"].ToString() == recipientId)
                {
                    writer.WriteStartElement("Canada" + slipCode);
                    var attributeKeys = new List<string> { "SlipNumber" };
                    var infoAmounts = new Dictionary<string, string>();

                    foreach (string key in slip.Keys)
                    {
                        var value = GetFormattedString(slip[key]);
                        if (attributeKeys.Contains(key))
                        {
                            writer.WriteAttributeString(key, value);
                        }
                        else if (!recipientColumns.Contains(key))
                        {
                            // The prefix test applies only to non-attribute, non-recipient
                            // columns, and a suffix with a null or empty value is dropped.
                            if (key.StartsWith(infoPrefix))
                            {
                                var code = key.Substring(infoPrefix.Length);
                                if (value != null)
                                {
                                    infoAmounts.Add(code, value);
                                }
                            }
                            else if (value != null)
                            {
                                // The value is read from the slip again and formatted again by
                                // WriteValueNode, which gives the same text.
                                WriteValueNode(writer, key, slip);
                            }
                        }
                    }

                    writer.WriteStartElement("OtherInformation" + slipCode);
                    foreach (string code in infoAmounts.Keys)
                    {
                        writer.WriteStartElement(infoPrefix);
                        writer.WriteAttributeString("Code", code);
                        writer.WriteAttributeString("Value", infoAmounts[code]);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Maps a normalized form type and a source column name to the output column name. Tuple
        /// keys compare by value, so a new Tuple built from the same two strings finds its entry.
        /// </summary>
        private static Dictionary<Tuple<string, string>, string> ten99ConversionMapping = new Dictionary<Tuple<string, string>, string>
        {
            {new Tuple<string, string>("DIV", "OrdinaryDividends"), "Box1a" },
            {new Tuple<string, string>("DIV", "QualifiedDividends"), "Box1b" },
            {new Tuple<string, string>("DIV", "CapitalGainDistribution"), "Box2a" },
            {new Tuple<string, string>("DIV", "UnrecapturedSection1250Gain"), "Box2b" },
            {new Tuple<string, string>("DIV", "Section1202Gain"), "Box2c" },
            {new Tuple<string, string>("DIV", "CollectiblesGain"), "Box2d" },
            {new Tuple<string, string>("DIV", "NondividendDistributions"), "Box3" },
            {new Tuple<string, string>("DIV", "FederalIncomeTaxWithheld"), "Box4" },
            {new Tuple<string, string>("DIV", "InvestmentExpenses"), "Box5" },
            {new Tuple<string, string>("DIV", "ForeignTaxPaid"), "Box6" },
            {new Tuple<string, string>("DIV", "ForeignCountry"), "Box7" },
            {new Tuple<string, string>("DIV", "CashLiquidationDistributions"), "Box8" },
            {new Tuple<string, string>("DIV", "NonCashLiquidationDistributions"), "Box9" },
            {new Tuple<string, string>("DIV", "TaxExemptInterest"), "Box10" },
            {new Tuple<string, string>("DIV", "SpecifiedPrivateBondInterest"), "Box11" },
            {new Tuple<string, string>("DIV", "State"), "Box12" },
            {new Tuple<string, string>("DIV", "StatePayerNumber"), "Box13" },
            {new Tuple<string, string>("DIV", "StateTaxWithheld"), "Box14" },
            {new Tuple<string, string>("INT", "InterestIncome"), "Box1" },
            {new Tuple<string, string>("INT", "EarlyWithdrawalPenalty"), "Box2" },
            {new Tuple<string, string>("INT", "InterestOnBonds"), "Box3" },
            {new Tuple<string, string>("INT", "FederalIncomeTaxWithheld"), "Box4" },
            {new Tuple<string, string>("INT", "InvestmentExpenses"), "Box5" },
            {new Tuple<string, string>("INT", "ForeignTaxPaid"), "Box6" },
            {new Tuple<string, string>("INT", "ForeignCountry"), "Box7" },
            {new Tuple<string, string>("INT", "TaxExemptInterest"), "Box8" },
            {new Tuple<string, string>("INT", "SpecifiedPrivateBondInterest"), "Box9" },
            {new Tuple<string, string>("INT", "CUSIPNumber"), "Box10" },
            {new Tuple<string, string>("INT", "State"), "Box11" },
            {new Tuple<string, string>("INT", "StatePayerNumber"), "Box12" },
            {new Tuple<string, string>("INT", "StateTaxWithheld"), "Box13" },
            {new Tuple<string, string>("MISC", "Rents"), "Box1" },
            {new Tuple<string, string>("MISC", "Royalties"), "Box2" },
            {new Tuple<string, string>("MISC", "OtherIncome"), "Box3" },
            {new Tuple<string, string>("MISC", "FederalIncomeTaxWithheld"), "Box4" },
            {new Tuple<string, string>("MISC", "FishingBoatProceeds"), "Box5" },
            {new Tuple<string, string>("MISC", "MedicalAndHealthCarePayments"), "Box6" },
            {new Tuple<string, string>("MISC", "NonEmployeeCompensation"), "Box7" },
            {new Tuple<string, string>("MISC", "SubstitutePaymentsInLieuOfDividends"), "Box8" },
            {new Tuple<string, string>("MISC", "DirectSalesIndicator"), "Box9" },
            {new Tuple<string, string>("MISC", "CropInsuranceProceeds"), "Box10" },
            {new Tuple<string, string>("MISC", "ExcessGoldenParachutepayments"), "Box13" },
            {new Tuple<string, string>("MISC", "GrossProceedsPaidToAttorney"), "Box14" },
            {new Tuple<string, string>("MISC", "Section409ADeferrals"), "Box15a" },
            {new Tuple<string, string>("MISC", "Section409AIncome"), "Box15b" },
            {new Tuple<string, string>("MISC", "StateTaxWithheld"), "Box16" },
            {new Tuple<string, string>("MISC", "StatePayerNumber"), "Box17" },
            {new Tuple<string, string>("MISC", "StateIncome"), "Box18" },
            {new Tuple<string, string>("PATR", "PatronageDividends"), "Box1" },
            {new Tuple<string, string>("PATR", "NonPatronageDividends"), "Box2" },
            {new Tuple<string, string>("PATR", "PerUnitRetainAllocations"), "Box3" },
            {new Tuple<string, string>("PATR", "FederalIncomeTaxWithheld"), "Box4" },
            {new Tuple<string, string>("PATR", "RedemptionOfNonqualifiedNotices"), "Box5" },
            {new Tuple<string, string>("PATR", "DomesticProductionActivitiesDeduction"), "Box6" },
            {new Tuple<string, string>("PATR", "InvestmentCredit"), "Box7" },
            {new Tuple<string, string>("PATR", "WorkOpportunityCredit"), "Box8" },
            {new Tuple<string, string>("PATR", "PatronsAMTAdjustment"), "Box9" },
            {new Tuple<string, string>("PATR", "OtherCreditsAndDeductions"), "Box10" },
            {new Tuple<string, string>("B", "DateOfSaleOrExchange"), "Box1a" },
            {new Tuple<string, string>("B", "DateOfAquisition"), "Box1b" },
            {new Tuple<string, string>("B", "ShortTermGainLossIndicator"), "Box1c1" },
            {new Tuple<string, string>("B", "LongTermGainLossIndicator"), "Box1c2" },
            {new Tuple<string, string>("B", "StocksBonds"), "Box2a" },
            {new Tuple<string, string>("B", "GrossProceedsSalesPriceIndicator"), "Box2a1" },
            {new Tuple<string, string>("B", "GrossProceedsPriceLessComissionsIndicator"), "Box2a2" },
            {new Tuple<string, string>("B", "RecipientClaimLossAllowedIndicator"), "Box2b" },
            {new Tuple<string, string>("B", "CostOrOtherBasis"), "Box3" },
            {new Tuple<string, string>("B", "FederalIncomeTaxWithheld"), "Box4" },
            {new Tuple<string, string>("B", "WashSaleLossDisallowed"), "Box5" },
            {new Tuple<string, string>("B", "NoncoveredSecurityIndicator"), "Box6" },
            {new Tuple<string, string>("B", "Description"), "Box8" },
            {new Tuple<string, string>("B", "RealizedProfit"), "Box9" },
            {new Tuple<string, string>("B", "UnrealizedProfitPreviousYear"), "Box10" },
            {new Tuple<string, string>("B", "UnrealizedProfitCurrentYear"), "Box11" },
            {new Tuple<string, string>("B", "AggregateProfit"), "Box12" },
            {new Tuple<string, string>("B", "State"), "Box13" },
            {new Tuple<string, string>("B", "StatePayerNumber"), "Box14" },
            {new Tuple<string, string>("B", "StateTaxWithheld"), "Box15" },
            {new Tuple<string, string>("K", "GrossMerchantPayments"), "Box1" },
            {new Tuple<string, string>("K", "MerchantCategoryCode"), "Box2" },
            {new Tuple<string, string>("K", "JanuaryGrossPayments"), "Box5a" },
            {new Tuple<string, string>("K", "FebruaryGrossPayments"), "Box5b" },
            {new Tuple<string, string>("K", "MarchGrossPayments"), "Box5c" },
            {new Tuple<string, string>("K", "AprilGrossPayments"), "Box5d" },
            {new Tuple<string, string>("K", "MayGrossPayments"), "Box5e" },
            {new Tuple<string, string>("K", "JuneGrossPayments"), "Box5f" },
            {new Tuple<string, string>("K", "JulyGrossPayments"), "Box5g" },
            {new Tuple<string, string>("K", "AugustGrossPayments"), "Box5h" },
            {new Tuple<string, string>("K", "SeptemberGrossPayments"), "Box5i" },
            {new Tuple<string, string>("K", "OctoberGrossPayments"), "Box5j" },
            {new Tuple<string, string>("K", "NovemberGrossPayments"), "Box5k" },
            {new Tuple<string, string>("K", "DecemberGrossPayments"), "Box5l" },
            {new Tuple<string, string>("R", "GrossDistribution"), "Box1" },
            {new Tuple<string, string>("R", "TaxableAmount"), "Box2a" },
            {new Tuple<string, string>("R", "TaxableAmountNotDeterminedIndicator"), "Box2b" },
            {new Tuple<string, string>("R", "TotalDistributionIndicator"), "Box2c" },
            {new Tuple<string, string>("R", "CapitalGain"), "Box3" },
            {new Tuple<string, string>("R", "FederalIncomeTaxWithheld"), "Box4" },
            {new Tuple<string, string>("R", "EmployeeContributions"), "Box5" },
            {new Tuple<string, string>("R", "NetUnrealizedAppreciation"), "Box6" },
            {new Tuple<string, string>("R", "DistributionCodes"), "Box7" },
            {new Tuple<string, string>("R", "IraSepSimpleIndicator"), "Box7b" },
            {new Tuple<string, string>("R", "Other"), "Box8" },
            {new Tuple<string, string>("R", "PercentageOfTotalDistribution"), "Box9a" },
            {new Tuple<string, string>("R", "TotalEmployeeContributions"), "Box9b" },
            {new Tuple<string, string>("R", "AmountAllocableToIRR"), "Box10" },
            {new Tuple<string, string>("R", "FirstYearRothContribution"), "Box11" },
            {new Tuple<string, string>("R", "StateTaxWithheld"), "Box12" },
            {new Tuple<string, string>("R", "StatePayerNumber"), "Box13" },
            {new Tuple<string, string>("R", "StateDistribution"), "Box14" },
            {new Tuple<string, string>("R", "LocalTaxWithheld"), "Box15" },
            {new Tuple<string, string>("R", "NameOfLocality"), "Box16" },
            {new Tuple<string, string>("R", "LocalDistribution"), "Box17" },
            {new Tuple<string, string>("S", "DateOfClosing"), "Box1" },
            {new Tuple<string, string>("S", "GrossProceeds"), "Box2" },
            {new Tuple<string, string>("S", "EstateAddress1"), "Box3" },
            {new Tuple<string, string>("S", "PropertyOrServicesIndicator"), "Box4" },
            {new Tuple<string, string>("S", "BuyersPartOfRealEstateTax"), "Box5" },
            {new Tuple<string, string>("W2G", "GrossWinnings"), "Box1" },
            {new Tuple<string, string>("W2G", "FederalIncomeTaxWithheld"), "Box2" },
            {new Tuple<string, string>("W2G", "TypeOfWager"), "Box3" },
            {new Tuple<string, string>("W2G", "DateWon"), "Box4" },
            {new Tuple<string, string>("W2G", "Transaction"), "Box5" },
            {new Tuple<string, string>("W2G", "Race"), "Box6" },
            {new Tuple<string, string>("W2G", "WinningsFromIdenticalWagers"), "Box7" },
            {new Tuple<string, string>("W2G", "Cashier"), "Box8" },
            {new Tuple<string, string>("W2G", "Window"), "Box10" },
            {new Tuple<string, string>("W2G", "FirstID"), "Box11" },
            {new Tuple<string, string>("W2G", "SecondID"), "Box12" },
            {new Tuple<string, string>("W2G", "StatePayerNumber"), "Box13" },
            {new Tuple<string, string>("W2G", "StateTaxWithheld"), "Box14" },
            {new Tuple<string, string>("OID", "OriginalIssueDiscountCurrentYear"), "Box1" },
            {new Tuple<string, string>("OID", "OtherPeriodicInterest"), "Box2" },
            {new Tuple<string, string>("OID", "EarlyWithdrawalPenalty"), "Box3" },
            {new Tuple<string, string>("OID", "FederalIncomeTaxWithheld"), "Box4" },
            {new Tuple<string, string>("OID", "Description"), "Box5" },
            {new Tuple<string, string>("OID", "OriginalIssueDiscount"), "Box6" },
            {new Tuple<string, string>("OID", "InvestmentExpenses"), "Box7" },
            {new Tuple<string, string>("OID", "State"), "Box8" },
            {new Tuple<string, string>("OID", "StatePayerNumber"), "Box9" },
            {new Tuple<string, string>("OID", "StateTaxWithheld"), "Box10" },
            {new Tuple<string, string>("1098T", "PaymentsReceivedForQualifiedTuition"), "Box1" },
            {new Tuple<string, string>("1098T", "AmountsBilledForQualifiedTuitionAndExpenses"), "Box2" },
            {new Tuple<string, string>("1098T", "MethodOfReportingIndicator"), "Box3" },
            {new Tuple<string, string>("1098T", "AdjustmentsMadeForPriorYear"), "Box4" },
            {new Tuple<string, string>("1098T", "ScholarshipsOrGrants"), "Box5" },
            {new Tuple<string, string>("1098T", "AdjustmentsToScholarshipsOrGrantsForPriorYear"), "Box6" },
            {new Tuple<string, string>("1098T", "AcademicPeriodIndicator"), "Box7" },
            {new Tuple<string, string>("1098T", "HalfTimeStudentIndicator"), "Box8" },
            {new Tuple<string, string>("1098T", "GraduateStudentIndicator"), "Box9" },
            {new Tuple<string, string>("1098T", "ReimbursementsOfQualifiedTuitionFromInsurance"), "Box10" },
            {new Tuple<string, string>("8027", "RecipientCode"), "Code1042" },
            {new Tuple<string, string>("8027", "ProRateIndicator"), "ProRataIndicator" },
            {new Tuple<string, string>("1042S", "RecipientCode"), "Code1042" },
            {new Tuple<string, string>("1042S", "ProRateIndicator"), "ProRataIndicator" }
        };

        /// <summary>
        /// Company column renames, applied by ConvertCompanyFields before any company column is
        /// written.
        /// </summary>
        private static Dictionary<string, string> companyConversionMapping = new Dictionary<string, string>
        {
            {"CountryCode", "cCountryCode" }
        };

        /// <summary>
        /// Removes "1099" and hyphens from Type, so "1099-MISC" becomes "MISC", "1042-S" becomes
        /// "1042S" and "W-2G" becomes "W2G". Each mapped column is then renamed; with Type MISC,
        /// Rents moves to Box1. A row without Type keeps type empty, which matches no entry, so
        /// nothing is renamed. The normalized Type stays in the row.
        /// </summary>
        static void Convert1099Fields(Dictionary<string, object> data)
        {
            var type = "";

            if (data.ContainsKey("Type"))
            {
                // Type must hold a string, or the cast throws InvalidCastException. Running this
                // again on a value that is already normalized leaves it unchanged.
                data["Type"] = ((string)data["Type"]).Replace("1099", "").Replace("-", "");
                type = (string)data["Type"];
            }

            // The keys are copied to a list, because adding and removing entries while enumerating
            // the dictionary itself would throw. A renamed value overwrites any existing column
            // that has the target name.
            foreach (string key in data.Keys.ToList())
            {
                var tenNinetyNineKey = new Tuple<string, string>(type, key);

                if (ten99ConversionMapping.ContainsKey(tenNinetyNineKey))
                {
                    data[ten99ConversionMapping[tenNinetyNineKey]] = data[key];
                    data.Remove(key);
                }
            }
        }

        /// <summary>
        /// Same rename pattern for company rows; the key snapshot again allows the dictionary to be
        /// edited inside the loop.
        /// </summary>
        static void ConvertCompanyFields(Dictionary<string, object> data)
        {
            foreach (string key in data.Keys.ToList())
            {
                if (companyConversionMapping.ContainsKey(key))
                {
                    data[companyConversionMapping[key]] = data[key];
                    data.Remove(key);
                }
            }
        }

        /// <summary>
        /// Employee columns held back from the Employee element so they are written inside
        /// FederalW2 instead. A new array is built on every read.
        /// </summary>
        private static string[] EmployeeFederalColumns
        {
            get
            {
                return new[] { 
                    "FederalWages", "FederalTaxWithheld", "SocialSecurityWages", "SocialSecurityTaxWithheld", "MedicareWages", 
                    "MedicareTaxWithheld", "SocialSecurityTips", "AllocatedTips", "DependentCareBenefits", "NonQualifiedPlan457", "NonQualifiedPlanNot457", 
                    "StatutoryEmployeeIndicator", "RetirementPlanIndicator", "ThirdPartySickPayIndicator"};
            }
        }

        /// <summary>
        /// General row writer. A row is written only when onlyIncludeIfColumns is null or one of
        /// those columns formats to non-null text. keys become attributes, except CompanyID, and
        /// are never repeated as nodes. The remaining columns, minus excludeColumns, become value
        /// nodes; when onlyIfColumnContains is given, only names containing one of its substrings
        /// are kept. additionalInfo entries come last.
        /// </summary>
        static void WriteNodesWithData(XmlTextWriter writer, Dictionary<string, object> data, string nodeName, List<string> keys, string[] onlyIncludeIfColumns = null, List<string> excludeColumns = null, List<string> onlyIfColumnContains = null, List<KeyValuePair<string, object>> additionalInfo = null)
        {
            var shouldWrite = false;

            if (onlyIncludeIfColumns == null)
            {
                shouldWrite = true;
            }
            else
            {
                foreach (var column in onlyIncludeIfColumns)
                {
                    // A required column that exists but holds null or empty text does not count.
                    if (data.ContainsKey(column) && GetFormattedString(data[column]) != null)
                    {
                        shouldWrite = true;
                        break;
                    }
                }
            }

            if (shouldWrite)
            {
                writer.WriteStartElement(nodeName);

                // Attributes are written before any value node because the start tag must still be
                // open. A key column that is absent or null gets no attribute.
                foreach (string key in keys)
                {
                    if (key != "CompanyID")
                    {
                        WriteAttribute(writer, key, data);
                    }
                }

                foreach (string key in data.Keys)
                {
                    if (!keys.Contains(key) && (excludeColumns == null || !excludeColumns.Contains(key)))
                    {
                        if (onlyIfColumnContains == null)
                        {
                            WriteValueNode(writer, key, data);
                        }
                        else
                        {
                            // The substring test is case-sensitive. The break stops a column that
                            // contains several of the substrings from being written twice.
                            foreach (string containsValue in onlyIfColumnContains)
                            {
                                if (key.Contains(containsValue))
                                {
                                    WriteValueNode(writer, key, data);
                                    break;
                                }
                            }
                        }
                    }
                }

                // Extra details are appended after the row's own columns, so a ProviderID node
                // follows the SUTA columns.
                if (additionalInfo != null)
                {
                    foreach (var detail in additionalInfo)
                    {
                        WriteValueNode(writer, detail.Key, detail.Value);
                    }
                }

                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Holds the counts and elapsed times gathered for one employee while the Employees section
        /// is written.
        /// </summary>
        private class EmployeeTimingInfo
        {
            public string EmployeeID { get; set; }
            public int StateCount { get; set; }
            public int LocalCount { get; set; }
            public TimeSpan TotalEmployeeWriteTime { get; set; }
            public TimeSpan TotalStateWriteTime { get; set; }
            public TimeSpan TotalLocalWriteTime { get; set; }
            /// <summary>
            /// Produces text such as "e:E1 s:2 l:1 et:00:00:00.0100000 st:00:00:00.0020000
            /// lt:00:00:00.0010000", using the default TimeSpan format.
            /// </summary>
            public override string ToString()
            {
                return string.Format("e:{0} s:{1} l:{2} et:{3} st:{4} lt:{5}", EmployeeID, StateCount, LocalCount, TotalEmployeeWriteTime, TotalStateWriteTime, TotalLocalWriteTime);
            }
        }
    }
}
