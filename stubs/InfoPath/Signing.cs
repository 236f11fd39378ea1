// Stand-in for InfoPath's digital signatures on a signed data block: real XML signatures
// (System.Security.Cryptography.Xml) kept in the document, with the signer, the issuer and the
// comment stored inside each signature element.
namespace Microsoft.Office.Interop.InfoPath.SemiTrust
{
    using System.Collections.Generic;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Xml;
    using System.Xml;

    public class IndexedCollection<T>
    {
        private readonly List<T> items = new List<T>();

        internal void Add(T item)
        {
            items.Add(item);
        }

        public int Count { get { return items.Count; } }

        public T this[int index] { get { return items[index]; } }
    }

    public class SignedDataBlocksCollection : IndexedCollection<SignedDataBlock>
    {
    }

    public class SignedDataBlock
    {
        internal const string SignerNamespace = "urn:infopath-stand-in:signer";
        internal const string Issuer = "InfoPath stand-in certification authority";
        private static RSA key;
        private readonly XDocument document;
        private readonly string dataXPath;
        private readonly string signatureLocationXPath;

        internal SignedDataBlock(XDocument document, string dataXPath, string signatureLocationXPath)
        {
            this.document = document;
            this.dataXPath = dataXPath;
            this.signatureLocationXPath = signatureLocationXPath;
        }

        /// <summary>One entry for each signature element under the signature location.</summary>
        public SignaturesCollection Signatures
        {
            get
            {
                SignaturesCollection signatures = new SignaturesCollection();
                XmlNode location = document.Document.SelectSingleNode(signatureLocationXPath, document.Namespaces);
                if (location != null)
                {
                    foreach (XmlNode node in location.ChildNodes)
                    {
                        if (node is XmlElement) signatures.Add(new SignatureObject((XmlElement)node, document.Application));
                    }
                }
                return signatures;
            }
        }

        /// <summary>Stands for InfoPath's signing dialog: signs the data as the host's user with the
        /// host's comment, unless the host declines.</summary>
        public void Sign()
        {
            if (document.Application.DeclineSigning) return;
            if (key == null) key = RSA.Create();

            XmlNode data = document.Document.SelectSingleNode(dataXPath, document.Namespaces);
            XmlDocument copy = new XmlDocument();
            copy.PreserveWhitespace = true;
            copy.LoadXml(data.OuterXml);

            SignedXml signedXml = new SignedXml(copy);
            signedXml.SigningKey = key;
            Reference reference = new Reference("");
            reference.AddTransform(new XmlDsigC14NTransform());
            signedXml.AddReference(reference);
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new RSAKeyValue(key));
            signedXml.KeyInfo = keyInfo;

            XmlElement signer = copy.CreateElement("Signer", SignerNamespace);
            signer.SetAttribute("IssuedTo", document.Application.UserName);
            signer.SetAttribute("IssuedBy", Issuer);
            signer.SetAttribute("Comment", document.Application.SignatureComment);
            System.Security.Cryptography.Xml.DataObject signerObject = new System.Security.Cryptography.Xml.DataObject();
            signerObject.Data = signer.SelectNodes(".");
            signedXml.AddObject(signerObject);
            signedXml.ComputeSignature();

            XmlNode location = document.Document.SelectSingleNode(signatureLocationXPath, document.Namespaces);
            location.AppendChild(document.Document.ImportNode(signedXml.GetXml(), true));
        }
    }

    public class SignaturesCollection : IndexedCollection<Signature>
    {
    }

    public interface Signature
    {
        Certificate Certificate { get; }
        string Comment { get; }
    }

    public class SignatureObject : Signature
    {
        internal SignatureObject(XmlElement element, Application application)
        {
            XmlElement signer = (XmlElement)element.GetElementsByTagName("Signer", SignedDataBlock.SignerNamespace)[0];
            // Status is whatever the Application holds, the same for every signature, and the
            // signature value is never checked, whereas InfoPath takes the status from checking
            // the signer's certificate.
            Certificate = new Certificate
            {
                IssuedTo = signer == null ? string.Empty : signer.GetAttribute("IssuedTo"),
                IssuedBy = signer == null ? string.Empty : signer.GetAttribute("IssuedBy"),
                Status = application.CertificateStatus
            };
            Comment = signer == null ? string.Empty : signer.GetAttribute("Comment");
        }

        public Certificate Certificate { get; private set; }

        public string Comment { get; private set; }
    }

    public class Certificate
    {
        public string IssuedTo { get; internal set; }

        public string IssuedBy { get; internal set; }

        public XdCertificateStatus Status { get; internal set; }
    }
}
