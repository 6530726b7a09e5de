/*
 * Holds the small value wrappers that dump classes use for typed element content. Most keep that
 * content in a field marked XmlText, so XmlSerializer writes it as the text of whatever element
 * the owning field names. CBoolean, CDate and CIpAddress store strings already in dump format and
 * have constructors that convert panel data into it. The enum wrappers write their member through
 * its XmlEnum name or its plain member name.
 */
using System;
using System.Globalization;
using System.Net;
using System.Xml.Serialization;

namespace psadumpschema.Types
{
    /// <summary>A dump boolean: written as "true" or "false".</summary>
    public class CBoolean
    {
        [XmlText]
        public string Value;

        public CBoolean() { }

        public CBoolean(bool value)
        {
            Value = value ? "true" : "false";
        }

        /// <summary>Reads a panel value ("true"/"false", "1"/"0", "on"/"off", "yes"/"no"); throws FormatException on others.</summary>
        public CBoolean(string value) : this(Parse(value)) { }

        /// <summary>Reads a panel value; an empty or unknown value gives defaultValue.</summary>
        public CBoolean(string value, bool defaultValue)
        {
            bool result;
            // TryParse fails for null and for unknown text, and defaultValue then decides. For
            // example, " Off " trims to "off" and gives "false" whatever the default, while
            // "maybe" gives the default.
            Value = (TryParse(value, out result) ? result : defaultValue) ? "true" : "false";
        }

        public bool BoolValue
        {
            // Only the exact text "true" counts; a Value read from a dump as "True", "1" or null
            // reads as false.
            get { return Value == "true"; }
        }

        public static bool Parse(string value)
        {
            bool result;
            // A null value also fails here and throws FormatException, because TryParse returns
            // false for it.
            if (!TryParse(value, out result))
                throw new FormatException(string.Format("'{0}' is not a boolean value", value));
            return result;
        }

        private static bool TryParse(string value, out bool result)
        {
            result = false;
            if (value == null)
                return false;
            // Trimmed and lowercased with the invariant culture, so " YES " matches "yes"; "y" and
            // "n" are accepted as well.
            switch (value.Trim().ToLowerInvariant())
            {
                case "true": case "1": case "on": case "yes": case "y":
                    result = true;
                    return true;
                case "false": case "0": case "off": case "no": case "n":
                    return true;
            }
            return false;
        }

        public override string ToString()
        {
            return Value;
        }
    }

    /// <summary>A dump date, written as yyyy-MM-dd.</summary>
    public class CDate
    {
        [XmlText]
        public string Value;

        public CDate() { }

        public CDate(DateTime date)
        {
            // The invariant culture keeps the Gregorian calendar and ASCII digits whatever the
            // thread culture is; the time of day is dropped.
            Value = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>Parses a date as the panel's SMB tables store it (yyyy-MM-dd HH:mm:ss, or a date alone).</summary>
        public static DateTime DateTimeFromSmbString(string smbDate)
        {
            // Tries both formats on the trimmed text; a date alone gives midnight, and any other
            // shape, such as a T between date and time, throws FormatException.
            return DateTime.ParseExact(smbDate.Trim(), new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" },
                CultureInfo.InvariantCulture, DateTimeStyles.None);
        }

        public override string ToString()
        {
            return Value;
        }
    }

    /// <summary>An IP address element of the dump.</summary>
    public class CIpAddress
    {
        [XmlText]
        public string Value;

        public CIpAddress() { }

        public CIpAddress(IPAddress address)
        {
            Value = address.ToString();
        }

        /// <summary>
        /// IPAddress.Parse throws FormatException for text that is not an address; a valid address
        /// is stored in IPAddress's own text form, so IPv6 input comes out compressed.
        /// </summary>
        public CIpAddress(string address) : this(IPAddress.Parse(address)) { }

        public override string ToString()
        {
            return Value;
        }
    }

    /// <summary>An element that is present or absent, with no content.</summary>
    public class EmptyTypeEntity
    {
    }

    public class EncodingEntity
    {
        [XmlText]
        public Encoding Value;

        public EncodingEntity() { }

        public EncodingEntity(Encoding value)
        {
            Value = value;
        }
    }

    /// <summary>A text element with the encoding of its text as an attribute.</summary>
    public class EncodingElementEntity
    {
        /// <summary>
        /// A non-nullable enum with no default marked, so the attribute is always written; the
        /// string constructor leaves it at VALUE_PLAIN and writes encoding="plain".
        /// </summary>
        [XmlAttribute("encoding")]
        public Encoding encoding;

        [XmlText]
        public string Value;

        public EncodingElementEntity() { }

        public EncodingElementEntity(string value)
        {
            Value = value;
        }
    }

    public class PasswordTypeEntity
    {
        [XmlText]
        public PasswordType Value;

        public PasswordTypeEntity() { }

        public PasswordTypeEntity(PasswordType value)
        {
            Value = value;
        }
    }

    public class DisabledByNameEntity
    {
        [XmlText]
        public DisabledByName Value;

        public DisabledByNameEntity() { }

        public DisabledByNameEntity(DisabledByName value)
        {
            Value = value;
        }
    }

    public class PanelModeTypeEntity
    {
        /// <summary>
        /// PanelModeType has no XmlEnum names, so the member names basic and power_user are written
        /// as they are.
        /// </summary>
        [XmlText]
        public PanelModeType Value;

        public PanelModeTypeEntity() { }

        public PanelModeTypeEntity(PanelModeType value)
        {
            Value = value;
        }
    }

    public class IpTypeEntity
    {
        [XmlText]
        public IpType Value;

        public IpTypeEntity() { }

        public IpTypeEntity(IpType value)
        {
            Value = value;
        }

        /// <summary>
        /// Enum.Parse here is case-sensitive, so "Shared" throws ArgumentException, while Parse
        /// with ignoreCase true accepts it. A numeric string such as "1" also parses, to exclusive.
        /// </summary>
        public IpTypeEntity(string value) : this((IpType)Enum.Parse(typeof(IpType), value)) { }

        public static IpTypeEntity Parse(string value, bool ignoreCase)
        {
            return new IpTypeEntity((IpType)Enum.Parse(typeof(IpType), value, ignoreCase));
        }
    }

    public class SubdomainHostingTypeEntity
    {
        [XmlText]
        public SubdomainHostingType Value;

        public SubdomainHostingTypeEntity() { }

        public SubdomainHostingTypeEntity(SubdomainHostingType value)
        {
            Value = value;
        }
    }

    public class TemplateItemNameEntity
    {
        [XmlText]
        public TemplateItemName Value;

        public TemplateItemNameEntity() { }

        public TemplateItemNameEntity(TemplateItemName value)
        {
            Value = value;
        }
    }

    /// <summary>The billing connection of the server's administrator.</summary>
    public class PpbConnection
    {
        /// <summary>
        /// The url is written as an attribute of the owning element; a null url leaves the
        /// attribute out.
        /// </summary>
        [XmlAttribute("url")]
        public string url;

        public PpbConnection() { }

        public PpbConnection(string url)
        {
            this.url = url;
        }
    }
}
