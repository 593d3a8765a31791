/*
 * Holds one record (user name, description, level, flags, an RSA provider and two key byte arrays)
 * and round-trips it through XML. Changing Description or Level clears both keys, and the key
 * getters refill them lazily by calling FileLicenseProvider.SealRecord(this). WriteToXmlElement
 * reads those getters, so writing a record whose keys were cleared triggers that call first.
 * ReadFromXmlElement assigns fields directly, bypassing the setters' range check and key reset.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

internal class EncryptedSettings
{
    private string? userName;

    private string? description;

    private int level;

    private bool enabled;

    private KeyEncoding kind;

    private bool isLocked;

    private RSACryptoServiceProvider rsaProvider;

    private byte[]? primaryKey;

    private byte[]? secondaryKey;

    public EncryptedSettings()
    {
        // Starts at the same lower bound that the Level setter accepts.
        this.level = StateValues.vup(7);
        this.isLocked = StateValues.vup(2) != 0;
        this.rsaProvider = LicenseStorage.ttz();
    }

    public string? UserName
    {
        get => this.userName;
        set => this.userName = value;
    }

    public string? Description
    {
        get => this.description;
        set
        {
            // Assigning the current value is a no-op, so the provider and both keys survive.
            if (value != this.description)
            {
                this.description = value;
                // A new description replaces the RSA provider with a fresh one from
                // LicenseStorage.ttz() and drops both keys, so they are sealed again against the
                // new data.
                this.rsaProvider = LicenseStorage.ttz();
                this.primaryKey = null;
                this.secondaryKey = null;
            }
        }
    }

    public int Level
    {
        get => this.level;
        set
        {
            // Valid range is vup(7) through vup(8), both inclusive; anything outside throws before
            // any state changes.
            if (value < StateValues.vup(7) || value > StateValues.vup(8))
            {
                throw new ArgumentOutOfRangeException(StringTable.vuj(30668), StringTable.vuj(30685));
            }

            // The keys are cleared only on a real change, mirroring the Description setter.
            if (value != this.level)
            {
                this.primaryKey = null;
                this.secondaryKey = null;
                this.level = value;
            }
        }
    }

    public KeyEncoding Kind
    {
        get => this.kind;
        set => this.kind = value;
    }

    public bool Enabled
    {
        get => this.enabled;
        set => this.enabled = value;
    }

    public bool IsLocked
    {
        get => this.isLocked;
        set => this.isLocked = value;
    }

    public int StatusCode
    {
        get
        {
            // Yields vup(9) while unlocked and vup(10) while locked.
            if (!this.isLocked)
            {
                return StateValues.vup(9);
            }

            return StateValues.vup(10);
        }
    }

    internal RSACryptoServiceProvider RsaProvider => this.rsaProvider;

    internal byte[]? PrimaryKey
    {
        get
        {
            // Lazy fill: a null key makes SealRecord run on this record, and the getter then
            // returns whatever the field holds after that call.
            if (this.primaryKey == null)
            {
                FileLicenseProvider.SealRecord(this);
            }

            return this.primaryKey;
        }
        set => this.primaryKey = value;
    }

    internal byte[]? SecondaryKey
    {
        get
        {
            if (this.secondaryKey == null)
            {
                FileLicenseProvider.SealRecord(this);
            }

            return this.secondaryKey;
        }
        set => this.secondaryKey = value;
    }

    public virtual void LoadFromXml(string xml)
    {
        // Parses the string as a fragment, with the node type given by vup(2).
        var reader = new XmlTextReader(xml, (XmlNodeType)StateValues.vup(2), null);
        // With no resolver, external entities and DTDs in the input are not fetched.
        reader.XmlResolver = null;
        this.ReadFromXmlElement(reader);
        reader.Close();
    }

    public virtual string ToXmlString(bool includePrivateData)
    {
        var stringWriter = new StringWriter();
        var writer = new XmlTextWriter(stringWriter);
        this.WriteToXmlElement(writer, includePrivateData);
        // Closing the writer flushes its buffered output, so it must happen before the
        // StringWriter is read.
        writer.Close();
        var result = stringWriter.ToString();
        stringWriter.Close();
        return result;
    }

    public virtual void ReadFromXmlElement(XmlReader reader)
    {
        // Consumes the wrapper start tag; each loop pass then consumes exactly one child element.
        reader.ReadStartElement();
        while (reader.IsStartElement())
        {
            var name = reader.Name;
            if (name == StringTable.vuj(30617))
            {
                this.userName = reader.ReadElementString();
            }
            else if (name == StringTable.vuj(29768))
            {
                this.description = reader.ReadElementString();
            }
            else if (name == StringTable.vuj(30646))
            {
                // The RSA element is handed to LicenseStorage.tts, which reads it into the
                // existing provider rather than storing text.
                LicenseStorage.tts(this.rsaProvider, reader, StringTable.vuj(30646));
            }
            else if (name == StringTable.vuj(29784))
            {
                this.primaryKey = LicenseStorage.ttp(reader, StringTable.vuj(29784));
            }
            else if (name == StringTable.vuj(29800))
            {
                this.secondaryKey = LicenseStorage.ttp(reader, StringTable.vuj(29800));
            }
            else if (name == StringTable.vuj(29764))
            {
                // Unlike the Level setter, no range check happens here, and the keys loaded
                // alongside are kept.
                this.level = int.Parse(reader.ReadElementString(), CultureInfo.InvariantCulture);
            }
            else if (name == StringTable.vuj(29817))
            {
                this.enabled = bool.Parse(reader.ReadElementString());
            }
            else if (name == StringTable.vuj(29717))
            {
                // Enum.Parse is case-sensitive and throws on an unknown name, as do the int and
                // bool parses on bad text.
                this.kind = Enum.Parse<KeyEncoding>(reader.ReadElementString());
            }
            else if (name == StringTable.vuj(29730))
            {
                this.isLocked = bool.Parse(reader.ReadElementString());
            }
            else
            {
                // Any unrecognised child aborts the load, so earlier fields stay partly updated.
                throw new InvalidOperationException(string.Format(StringTable.vuj(29895), reader.Name));
            }
        }

        reader.ReadEndElement();
    }

    public virtual void WriteToXmlElement(XmlWriter writer, bool includePrivateData)
    {
        writer.WriteStartElement(StringTable.vuj(30173));
        writer.WriteElementString(StringTable.vuj(30081), this.UserName);
        if (includePrivateData)
        {
            // Description is written only with private data, and the same flag tells ttr how much
            // of the RSA provider to emit.
            writer.WriteElementString(StringTable.vuj(30101), this.Description);
        }

        LicenseStorage.ttr(this.RsaProvider, writer, StringTable.vuj(30117), includePrivateData);
        writer.WriteElementString(StringTable.vuj(30121), this.Level.ToString(CultureInfo.InvariantCulture));
        // Reading the properties here may run SealRecord; a key that stays null makes
        // Convert.ToBase64String throw.
        writer.WriteElementString(StringTable.vuj(30141), Convert.ToBase64String(this.PrimaryKey!));
        writer.WriteElementString(StringTable.vuj(29376), Convert.ToBase64String(this.SecondaryKey!));

        // Flags are written only when they differ from their usual value: Enabled when true, Kind
        // when non-default, IsLocked when false.
        if (this.Enabled)
        {
            writer.WriteElementString(StringTable.vuj(29407), this.Enabled.ToString(CultureInfo.InvariantCulture));
        }

        if (this.Kind != default(KeyEncoding))
        {
            writer.WriteElementString(StringTable.vuj(29433), this.Kind.ToString());
        }

        if (!this.IsLocked)
        {
            writer.WriteElementString(StringTable.vuj(29331), this.IsLocked.ToString(CultureInfo.InvariantCulture));
        }

        writer.WriteEndElement();
    }
}
