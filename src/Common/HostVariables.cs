using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using System;
using System.Collections.Generic;

namespace MiniWebService.Common
{
    /// <summary>
    /// Reads the custom variables set on a single device record.
    /// </summary>
    public class HostVariables
    {
        /// <summary>
        /// Log4net Logger
        /// </summary>
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TSClient));

        /// <summary>
        /// Get All Device Variables
        /// </summary>
        /// <param name="DeviceName">DeviceName</param>
        /// <returns></returns>
        public static Dictionary<string, string> GetDeviceVariables(string DeviceName, WqlConnectionManager connection)
        {
            //Write Try Catch if something goes wrong, for example a SCCM Connection
            try
            {
                // A blank name or missing connection is thrown into the catch below, so the caller
                // gets null rather than an exception.
                if (string.IsNullOrWhiteSpace(DeviceName) == true || connection == null)
                {
                    throw new Exception("Not all Parameters are specified for GetDeviceVariables");
                }

                //Create Dictionary to return
                Dictionary<string, string> returnDict = new Dictionary<string, string>();

                // The value of each variable is written to the debug log.
                log.Debug("Get Host Variables for " + DeviceName);

                //Do once query to improve performance and fullfill all required attributes
                int ResourceID = Common.GetResourceID(DeviceName, connection);

                //Query for Host variables
                foreach (IResultObject var in connection.GetInstance("SMS_MachineSettings.ResourceID='" + ResourceID + "'").GetArrayItems("MachineVariables"))
                {
                    //Write Debug log
                    log.Debug("Found Var " + var["Name"].StringValue + ":" + var["Value"].StringValue);

                    // Dictionary.Add throws on a duplicate name, and the catch then turns the
                    // whole call into null.
                    returnDict.Add(var["Name"].StringValue, var["Value"].StringValue);
                }

                // An empty dictionary means the device exists but has no variables.
                return returnDict;

            }
            catch (Exception ex)
            {
                // Any failure, including connection errors, is logged and reported to the caller
                // only as null.
                log.Error("Error " + ex.Message + ex.InnerException);

                // Callers must treat null as an error, distinct from an empty dictionary.
                return null;
            }
        }
    }
}
