/*
 * Helpers shared by the extensions: the testing switch, the host's configuration items, and the
 * errors recorded on them.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK.Extension
{
    public static class CPLLCIO
    {
        /// <summary>
        /// Messages recorded on configuration items. InvalidAgain marks an error worth retrying.
        /// </summary>
        public static class MDM
        {
            public const string InvalidAgain = "Unable to reach the device, trying again";
            public const string InvalidNumber = "Enter a number within the allowed range";
            public const string InvalidIPAddress = "Enter a valid host and port";
            public const string InvalidUsernamePassword = "Invalid username or password";
            public const string InvalidToken = "Invalid token";
            public const string InvalidURL = "Invalid URL";
        }

        public static bool isTesting()
        {
            // Testing is on only when the variable is exactly "1"; values such as "true" or " 1"
            // leave it off.
            return Environment.GetEnvironmentVariable("SOLNOTEC_TESTING") == "1";
        }

        public static void fillIn(IDictionary<string, DriverEntityValue?> items)
        {
            // The loop walks a copy of the keys, so it can write into items while it iterates; a
            // null value becomes an empty-text value, and values that are present stay as they
            // are.
            foreach (string id in new List<string>(items.Keys))
            {
                if (items[id] == null)
                    items[id] = new DriverEntityValue(string.Empty);
            }
        }

        public static void invalidIPAddress(Dictionary<string, string> eDict, CPLLCSDKExtensionDefinition definition)
        {
            // Messages go only to items this extension declares, so a driver without a Port item
            // gets the message on Host alone.
            invalid(eDict, definition, MDM.InvalidIPAddress, "Host", "Port");
        }

        public static void invalidUsernamePassword(Dictionary<string, string> eDict, CPLLCSDKExtensionDefinition definition)
        {
            invalid(eDict, definition, MDM.InvalidUsernamePassword, "Username", "Password");
        }

        public static void invalidToken(Dictionary<string, string> eDict, CPLLCSDKExtensionDefinition definition)
        {
            invalid(eDict, definition, MDM.InvalidToken, "Token");
        }

        public static void invalidURL(Dictionary<string, string> eDict, CPLLCSDKExtensionDefinition definition)
        {
            invalid(eDict, definition, MDM.InvalidURL, "URL");
        }

        /// <summary>
        /// Each id present in the definition's items receives the message, which replaces any
        /// earlier error on that id in eDict.
        /// </summary>
        private static void invalid(Dictionary<string, string> eDict, CPLLCSDKExtensionDefinition definition, string message, params string[] ids)
        {
            foreach (string id in ids)
            {
                if (definition.Attributes.ContainsKey(id))
                    eDict[id] = message;
            }
        }
    }
}
