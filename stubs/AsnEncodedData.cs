// Stand-in for AsnEncodedData.Format of a subject alternative name, written as Windows writes it:
// "Other Name:Principal Name=jdoe@example.org, RFC822 Name=jdoe@example.org".
// Mono writes the user principal name as "Unknown (160)=060A2B06…", where FindUsername cannot find it.
using System.Collections.Generic;
using System.Formats.Asn1;

namespace System.Security.Cryptography
{
    internal class AsnEncodedData
    {
        private const string UPN_OID = "1.3.6.1.4.1.311.20.2.3";
        private static readonly Asn1Tag OTHER_NAME = new Asn1Tag(TagClass.ContextSpecific, 0, true);
        private static readonly Asn1Tag RFC822_NAME = new Asn1Tag(TagClass.ContextSpecific, 1);
        private readonly byte[] _rawData;

        public AsnEncodedData(Oid oid, byte[] rawData)
        {
            // The oid argument is ignored in this stub, so Format always reads the data as a
            // subject alternative name, unlike .NET, whose AsnEncodedData keeps the Oid and
            // formats by it.
            _rawData = rawData;
        }

        public string Format(bool multiLine)
        {
            var entries = new List<string>();
            var names = new AsnReader(_rawData, AsnEncodingRules.DER).ReadSequence();
            while (names.HasData)
            {
                Asn1Tag tag = names.PeekTag();
                if (tag.HasSameClassAndValue(OTHER_NAME))
                {
                    var otherName = names.ReadSequence(OTHER_NAME);
                    string typeId = otherName.ReadObjectIdentifier();
                    var value = otherName.ReadSequence(OTHER_NAME);
                    if (typeId == UPN_OID)
                        entries.Add("Other Name:Principal Name=" + value.ReadCharacterString(UniversalTagNumber.UTF8String));
                }
                else if (tag.HasSameClassAndValue(RFC822_NAME))
                {
                    entries.Add("RFC822 Name=" + names.ReadCharacterString(UniversalTagNumber.IA5String, RFC822_NAME));
                }
                else
                {
                    names.ReadEncodedValue();
                }
            }
            return string.Join(multiLine ? Environment.NewLine : ", ", entries);
        }
    }
}
