// Stand-in for the UblSharp library, which is not served here. This is not UblSharp: it holds only what
// 002_melnevel reads from a UBL 2.1 invoice (Document.cs loadDataFromXml), written from that caller, as plain
// XmlSerializer classes in the UBL 2.1 namespaces. Elements not declared here are skipped when reading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace UblSharp
{
    public static class UblDocument
    {
        public static T Parse<T>(string xml)
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };
            using (var reader = XmlReader.Create(new StringReader(xml), settings))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }

    [XmlRoot("Invoice", Namespace = Ubl.Invoice)]
    public class InvoiceType
    {
        [XmlElement(Namespace = Ubl.Cbc)]
        public TextType ID { get; set; }

        [XmlElement(Namespace = Ubl.Cbc)]
        public DateType IssueDate { get; set; }

        [XmlElement(Namespace = Ubl.Cac)]
        public PartyRole AccountingSupplierParty { get; set; }

        [XmlElement(Namespace = Ubl.Cac)]
        public PartyRole AccountingCustomerParty { get; set; }
    }

    // The supplier and the customer: both hold the party under the same element.
    public class PartyRole
    {
        [XmlElement(Namespace = Ubl.Cac)]
        public PartyType Party { get; set; }
    }

    public class PartyType
    {
        [XmlElement(Namespace = Ubl.Cac)]
        public List<PartyTaxSchemeType> PartyTaxScheme { get; set; } = new List<PartyTaxSchemeType>();

        [XmlElement(Namespace = Ubl.Cac)]
        public List<PartyLegalEntityType> PartyLegalEntity { get; set; } = new List<PartyLegalEntityType>();
    }

    public class PartyTaxSchemeType
    {
        [XmlElement(Namespace = Ubl.Cbc)]
        public TextType CompanyID { get; set; }
    }

    public class PartyLegalEntityType
    {
        [XmlElement(Namespace = Ubl.Cbc)]
        public TextType RegistrationName { get; set; }

        [XmlElement(Namespace = Ubl.Cbc)]
        public TextType CompanyID { get; set; }
    }

    // An element's text.
    public class TextType
    {
        [XmlText]
        public string Value { get; set; }
    }

    public class DateType
    {
        [XmlText(DataType = "date")]
        public DateTime Value { get; set; }
    }

    internal static class Ubl
    {
        public const string Invoice = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
        public const string Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        public const string Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    }
}
