/*
 * Base class for parts of a document description that serialize themselves to XML. Subclasses
 * build their XElement through GetXElement and read values back with the protected helpers. Those
 * helpers look up a child in a given namespace and either throw InvalidDataException for required
 * or malformed values, or fall back to a default when the element is absent or empty.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace TormeRa.DocumentDescription
{
    public abstract class DocumentData
    {
        public abstract XElement GetXElement(XNamespace digitalPublishingNamespace);

        protected string GetElementValue(XElement container, XNamespace xNamespace, string elementName)
        {
            // Only a direct child with the exact namespace and name is matched; a missing element
            // throws, but an empty one returns an empty string.
            var element = container.Element(xNamespace + elementName);
            if (element == null)
            {
                throw new InvalidDataException(string.Format("Element \"{0}\" must be present.", elementName));
            }
            return element.Value;
        }

        protected string GetOptionalElementValue(XElement container, XNamespace xNamespace, string elementName)
        {
            var element = container.Element(xNamespace + elementName);
            // An absent element and an empty one both give an empty string, so callers cannot tell
            // them apart.
            return (element == null) ? string.Empty : element.Value;
        }

        protected int GetOptionalIntElementValue(XElement container, XNamespace xNamespace, string elementName, int defaultValue)
        {
            var stringValue = GetOptionalElementValue(container, xNamespace, elementName);
            // Missing or empty yields defaultValue; text such as "abc" or a number outside the int
            // range throws.
            if (string.IsNullOrEmpty(stringValue))
            {
                return defaultValue;
            }

            int returnValue;
            if (!int.TryParse(stringValue, out returnValue))
            {
                throw new InvalidDataException("Value of " + elementName + " cannot be parsed as a number.");
            }

            return returnValue;
        }

        protected long? GetOptionalNullableLongElementValue(XElement container, XNamespace xNamespace, string elementName)
        {
            var stringValue = GetOptionalElementValue(container, xNamespace, elementName);
            if (string.IsNullOrEmpty(stringValue))
            {
                // Null rather than a default marks the value as absent; "12345678901" parses here,
                // where it would overflow an int.
                return null;
            }

            long returnValue;
            if (!long.TryParse(stringValue, out returnValue))
            {
                throw new InvalidDataException("Value of " + elementName + " cannot be parsed as a number.");
            }

            return returnValue;
        }
        protected bool GetOptionalBooleanElementValue(XElement container, XNamespace xNamespace, string elementName, bool defaultValue)
        {
            var stringValue = GetOptionalElementValue(container, xNamespace, elementName);
            if (string.IsNullOrEmpty(stringValue))
            {
                return defaultValue;
            }

            // Only the exact text "1" is true, so "0", "true" or "yes" all read as false; this
            // matches ConvertBooleanValueForStorage.
            return (stringValue == "1");
        }

        protected string ConvertBooleanValueForStorage(bool value)
        {
            return value ? "1" : "0";
        }

        protected DateTime? GetOptionalDateTimeElementValue(XElement container, XNamespace xNamespace, string elementName)
        {
            var stringValue = GetOptionalElementValue(container, xNamespace, elementName);
            if (string.IsNullOrEmpty(stringValue))
            {
                return null;
            }

            DateTime returnValue;
            // Parsing uses the invariant culture, so stored dates do not depend on the reader's
            // regional settings.
            if (!DateTime.TryParse(stringValue, CultureInfo.InvariantCulture, DateTimeStyles.None, out returnValue))
            {
                throw new InvalidDataException("Value of " + elementName + " cannot be parsed as a DateTime struct.");
            }

            return returnValue;
        }
    }
}
