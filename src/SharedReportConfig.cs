/*
 * Holds a settings record whose Description and Weight are tied to an RSA provider and to
 * signature and key byte arrays, with a round trip through XML. The signature and key start as
 * null and are filled lazily: either getter calls LicenseManagerProvider.PopulateLicenseData when
 * its field is null. Changing Description or Weight nulls both arrays so the next read fills them
 * again, and a Description change also swaps in a fresh RSA provider. ToXmlString and LoadFromXml
 * wrap WriteXml and ReadXmlElements. Writing reads the Signature and Key getters, so it can
 * trigger population.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.IO;
using System.Globalization;

internal class SharedReportConfig {
    private string label;
    private string description;
    private int weight;
    private bool isEnabled;
    private EncodingKind scope;
    private bool isDefault;
    /// <summary>
    /// Created in the constructor, replaced on each Description change, and read or written as the
    /// "s" element.
    /// </summary>
    private System.Security.Cryptography.RSACryptoServiceProvider signingProvider;
    /// <summary>
    /// Null means not yet filled; the Signature and Key getters treat null as the cue to populate.
    /// </summary>
    private byte[] signature;
    private byte[] key;
    
    public string Label {
        get {
            return this.label;
        }
        set {
            this.label = value;
        }
    }
    
    public string Description {
        get {
            return this.description;
        }
        set {
            // Only a real change invalidates; assigning the same string keeps the signature, key
            // and provider. The new provider drops any RSA parameters loaded earlier.
            if ((value != this.description)) {
                this.description = value;
                this.signature = null;
                this.signingProvider = CryptoUtil.CreateRsaProvider();
                this.key = null;
            }
        }
    }
    
    public int Weight {
        get {
            return this.weight;
        }
        set {
            // Inclusive bounds from IntConstants.ywt(7) and ywt(8); an out-of-range value throws
            // before any field changes.
            if (((value < IntConstants.ywt(7)) 
                        || (value > IntConstants.ywt(8)))) {
                throw new System.ArgumentOutOfRangeException("value", "The value is out of range.");
            }
            // Unlike Description, a new weight keeps the current RSA provider.
            if ((value != this.weight)) {
                this.weight = value;
                this.signature = null;
                this.key = null;
            }
        }
    }
    
    /// <summary>
    /// This setter and the IsEnabled and IsDefault setters leave the signature and key untouched.
    /// </summary>
    public EncodingKind Scope {
        get {
            return this.scope;
        }
        set {
            this.scope = value;
        }
    }
    
    public bool IsEnabled {
        get {
            return this.isEnabled;
        }
        set {
            this.isEnabled = value;
        }
    }
    
    public bool IsDefault {
        get {
            return this.isDefault;
        }
        set {
            this.isDefault = value;
        }
    }
    
    public int FlagValue {
        get {
            // A new instance has isDefault true, so this returns ywt(10) until IsDefault is set
            // false.
            if (this.isDefault) {
                return IntConstants.ywt(10);
            }
            else {
                return IntConstants.ywt(9);
            }
        }
    }
    
    internal System.Security.Cryptography.RSACryptoServiceProvider SigningProvider {
        get {
            return this.signingProvider;
        }
    }
    
    internal byte[] Signature {
        get {
            if ((this.signature == null)) {
                // The field is returned after the call, so the result is whatever
                // PopulateLicenseData leaves in it.
                LicenseManagerProvider.PopulateLicenseData(this);
            }
            return this.signature;
        }
        set {
            this.signature = value;
        }
    }
    
    internal byte[] Key {
        get {
            if ((this.key == null)) {
                LicenseManagerProvider.PopulateLicenseData(this);
            }
            return this.key;
        }
        set {
            this.key = value;
        }
    }
    
    public virtual void LoadFromXml(string xml) {
        // The Element node type lets the string be parsed as an XML fragment rather than a full
        // document.
        System.Xml.XmlReader reader = new System.Xml.XmlTextReader(xml, System.Xml.XmlNodeType.Element, null);
        this.ReadXmlElements(reader);
        reader.Close();
    }
    
    public virtual string ToXmlString(bool includePrivate) {
        System.Xml.XmlTextWriter xmlWriter = default(System.Xml.XmlTextWriter);
        string result = default(string);
        System.IO.StringWriter stringWriter = new System.IO.StringWriter();
        xmlWriter = new System.Xml.XmlTextWriter(stringWriter);
        this.WriteXml(xmlWriter, includePrivate);
        // Closing the XML writer flushes it, so the StringWriter holds the complete text before it
        // is read.
        xmlWriter.Close();
        result = stringWriter.ToString();
        stringWriter.Close();
        return result;
    }
    
    public virtual void ReadXmlElements(System.Xml.XmlReader reader) {
        // Consumes the wrapper element whatever its name; each case consumes one child and
        // continues, and a child with no matching case falls out of the switch and throws.
        reader.ReadStartElement();
        for (; reader.IsStartElement(); ) {
            string message;
            switch (reader.Name) {
                case "s":
                    CryptoUtil.ReadRsaParameters(this.signingProvider, reader, "s");
                    continue;
                case "rsk3o7mdb1":
                    signature = CryptoUtil.ReadNamedBase64Element(reader, "rsk3o7mdb1");
                    continue;
                case "sk3kztel9":
                    key = CryptoUtil.ReadNamedBase64Element(reader, "sk3kztel9");
                    continue;
                case "mir9rcogv1":
                    this.label = reader.ReadElementString();
                    continue;
                case "xll1h2eqx":
                    this.description = reader.ReadElementString();
                    continue;
                case "fwkqmdnfah":
                    // Assigned to the field directly, so no range check and no invalidation of
                    // signature or key happen here.
                    this.weight = int.Parse(reader.ReadElementString(), System.Globalization.CultureInfo.InvariantCulture);
                    continue;
                case "n":
                    this.isEnabled = bool.Parse(reader.ReadElementString());
                    continue;
                case "slficbgphs":
                    // Enum.Parse matches names case-sensitively and also accepts numeric strings.
                    this.scope = ((EncodingKind)(System.Enum.Parse(typeof(EncodingKind), reader.ReadElementString())));
                    continue;
                case "preloadEntirePermissionTree":
                    this.isDefault = bool.Parse(reader.ReadElementString());
                    continue;
            }
            message = "Unknown element {0}";
            throw new System.InvalidOperationException(string.Format(message, reader.Name));
        }
        reader.ReadEndElement();
    }
    
    public virtual void WriteXml(System.Xml.XmlWriter writer, bool includePrivate) {
        writer.WriteStartElement("qsys8dnovdq");
        writer.WriteElementString("mqfe13ywsz", this.Label);
        // includePrivate also decides what WriteRsaParameters emits.
        if (includePrivate) {
            writer.WriteElementString("kfcqswpft3bd", this.Description);
        }
        CryptoUtil.WriteRsaParameters(this.signingProvider, writer, "s", includePrivate);
        // Reading Signature and Key here may call PopulateLicenseData; Convert.ToBase64String
        // throws if a value is still null.
        writer.WriteElementString("dwzcg2lygu6x", System.Convert.ToBase64String(this.Signature));
        writer.WriteElementString("sk3kztel9", System.Convert.ToBase64String(this.Key));
        writer.WriteElementString("qmu1rp2k(c_", this.Weight.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Optional elements are written only when they differ from the constructor defaults:
        // enabled when true, scope when not default, isDefault when false, which is written as
        // "False".
        if (this.isEnabled) {
            writer.WriteElementString("tigjfunpuh", this.isEnabled.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        if ((this.scope != default(EncodingKind))) {
            writer.WriteElementString("slficbgphs", this.scope.ToString());
        }
        if ((this.isDefault == false)) {
            writer.WriteElementString("preloadEntirePermissionTree", this.isDefault.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        writer.WriteEndElement();
    }
    
    /// <summary>
    /// A fresh instance starts at the lower weight bound with isDefault true; signature and key
    /// stay null until first read.
    /// </summary>
    public SharedReportConfig() {
        this.weight = IntConstants.ywt(7);
        this.isDefault = true;
        this.signingProvider = CryptoUtil.CreateRsaProvider();
    }
}
