/*
 * The configuration items of an extension: each item is declared to the host's definition with
 * its default, and keeps the value last applied, whether that apply changed it, and for number
 * items their range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Value is kept as text for every kind of item; Min, Max, Hex and Required matter only when
    /// isNumber is set.
    /// </summary>
    public class CPLLCSDKExtensionAttribute
    {
        public string Value;
        public bool Changed;
        public bool isNumber;
        public long Min;
        public long Max;
        public bool Hex;
        public bool Required;
    }

    public class CPLLCSDKExtensionDefinition
    {
        public DriverControllerCreationArgs Args { get; }
        public DataDrivenConfigurationController ConfigurationController { get; set; }
        public Action<string> onConsole;
        public readonly Dictionary<string, CPLLCSDKExtensionAttribute> Attributes = new Dictionary<string, CPLLCSDKExtensionAttribute>();

        public CPLLCSDKExtensionDefinition(DriverControllerCreationArgs args)
        {
            Args = args;
        }

        public void addText(string id, string label, string description, string def)
        {
            onConsole?.Invoke(string.Format("addText({0}) | {1} | {2}", id, label, description));
            add(id, new CPLLCSDKExtensionAttribute() { Value = def });
        }

        public void addNumber(string id, string label, string description, long def, long min, long max, bool hex, bool required)
        {
            onConsole?.Invoke(string.Format("addNumber({0}) | {1} | {2}", id, label, description));
            // The default is stored in the item's own notation: 255 becomes "FF" for a hex item
            // and "255" otherwise, so getNumber reads it back unchanged.
            add(id, new CPLLCSDKExtensionAttribute() { Value = def.ToString(hex ? "X" : "D", CultureInfo.InvariantCulture), isNumber = true, Min = min, Max = max, Hex = hex, Required = required });
        }

        public void addPollingSeconds(long def, long min, long max, string description, string name)
        {
            onConsole?.Invoke("addPollingSeconds()");
            // A null name falls back to "PollingSeconds", the same fallback getPollingSeconds
            // uses, so both sides agree on the id.
            addNumber(name ?? "PollingSeconds", "Polling Seconds", description, def, min, max, false, true);
        }

        public string getString(string id)
        {
            CPLLCSDKExtensionAttribute attribute;
            // Returns null both for an undeclared id and for a text item declared with a null
            // default.
            return Attributes.TryGetValue(id, out attribute) ? attribute.Value : null;
        }

        /// <summary>
        /// Null when the item holds no number; hex items parse as hex.
        /// </summary>
        public long? getNumber(string id)
        {
            long number;
            // An undeclared id parses as decimal; getString then yields null, so the result is
            // null.
            bool hex = Attributes.ContainsKey(id) && Attributes[id].Hex;
            // Surrounding spaces are trimmed; hex text such as "1F" parses to 31, while a "0x"
            // prefix or a sign is rejected for hex items.
            return long.TryParse(getString(id)?.Trim(), hex ? NumberStyles.HexNumber : NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : (long?)null;
        }

        public long getLong(string id)
        {
            // A missing or unparsable number reads as 0, which cannot be told apart from a stored
            // 0.
            return getNumber(id) ?? 0;
        }

        public int getPollingSeconds(string name)
        {
            return (int)getLong(name ?? "PollingSeconds");
        }

        private void add(string id, CPLLCSDKExtensionAttribute attribute)
        {
            Attributes[id] = attribute;
            // Declaring the same id again replaces both the local item and the host's default; a
            // null default reaches the host as no value.
            Args.Definition.Items[id] = (attribute.Value == null) ? (DriverEntityValue?)null : new DriverEntityValue(attribute.Value);
        }
    }
}
