// Stand-in for the UblSharp library, which is not served here. This is not UblSharp: it holds only what
// 002_melnevel reads from a UBL 2.1 invoice (Document.cs loadDataFromXml), written from that caller, as plain
// XmlSerializer classes in the UBL 2.1 namespaces. Elements not declared here are skipped when reading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UblSharp.CommonAggregateComponents;
using UblSharp.UnqualifiedDataTypes;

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
        public IdentifierType ID { get; set; }

        [XmlElement(Namespace = Ubl.Cbc)]
        public DateType IssueDate { get; set; }

        [XmlElement(Namespace = Ubl.Cac)]
        public SupplierPartyType AccountingSupplierParty { get; set; }

        [XmlElement(Namespace = Ubl.Cac)]
        public CustomerPartyType AccountingCustomerParty { get; set; }
    }

    internal static class Ubl
    {
        public const string Invoice = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
        public const string Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        public const string Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    }
}

namespace UblSharp.UnqualifiedDataTypes
{
    public class IdentifierType
    {
        [XmlText]
        public string Value { get; set; }
    }

    public class NameType
    {
        [XmlText]
        public string Value { get; set; }
    }

    public class DateType
    {
        [XmlText(DataType = "date")]
        public DateTime Value { get; set; }
    }
}

namespace UblSharp.CommonAggregateComponents
{
    public class SupplierPartyType
    {
        [XmlElement(Namespace = Ubl.Cac)]
        public PartyType Party { get; set; }
    }

    public class CustomerPartyType
    {
        [XmlElement(Namespace = Ubl.Cac)]
        public PartyType Party { get; set; }
    }

    public class PartyType
    {
        private List<PartyTaxSchemeType> partyTaxScheme = new List<PartyTaxSchemeType>();
        private List<PartyLegalEntityType> partyLegalEntity = new List<PartyLegalEntityType>();

        [XmlElement(Namespace = Ubl.Cac)]
        public List<PartyTaxSchemeType> PartyTaxScheme
        {
            get { return partyTaxScheme; }
            set { partyTaxScheme = value; }
        }

        [XmlElement(Namespace = Ubl.Cac)]
        public List<PartyLegalEntityType> PartyLegalEntity
        {
            get { return partyLegalEntity; }
            set { partyLegalEntity = value; }
        }
    }

    public class PartyTaxSchemeType
    {
        [XmlElement(Namespace = Ubl.Cbc)]
        public IdentifierType CompanyID { get; set; }
    }

    public class PartyLegalEntityType
    {
        [XmlElement(Namespace = Ubl.Cbc)]
        public NameType RegistrationName { get; set; }

        [XmlElement(Namespace = Ubl.Cbc)]
        public IdentifierType CompanyID { get; set; }
    }
}
