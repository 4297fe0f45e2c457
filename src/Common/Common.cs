/*
 * Looks up the numeric resource ID of a device by name over a WQL connection that the caller
 * supplies and still owns, since nothing here disposes it. GetResourceID first searches only
 * records that are neither obsolete nor decommissioned. When none match, it repeats the search
 * with no status filter, so devices added only recently are still found. It returns the highest
 * ResourceID among the matches and throws when the input is blank or null or when nothing matches.
 */
using log4net;
using System;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;


namespace MiniWebService.Common
{
    public class Common
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(TSClient));

        public static int GetResourceID(String DeviceName, WqlConnectionManager connection)
        {
            log.Debug("Get Resource ID of " + DeviceName);

            if (String.IsNullOrWhiteSpace(DeviceName) || connection == null)
            {
                throw new System.Exception("Not all Parameters are specified for GetResourceID");
            }

            // Backslashes are doubled before apostrophes are escaped, so the name stays inside the
            // quoted WQL literal. For example LAB\PC'1 becomes LAB\\PC\'1. In the reverse order,
            // the backslash added for the apostrophe would be doubled too.
            String escapedName = DeviceName.Replace("\\", "\\\\").Replace("'", "\\'");
            IResultObject results = connection.QueryProcessor.ExecuteQuery("SELECT * FROM SMS_R_SYSTEM WHERE Obsolete = 0 AND Decommissioned = 0 AND Name='" + escapedName + "' ORDER BY ResourceID Desc");
            int resourceID = 0;
            foreach (IResultObject result in results)
            {
                log.Debug(result["Name"].StringValue + "(" + result["ResourceID"].StringValue + ")");
                // Keeps the largest ID over all rows, whatever order they arrive in. Rows 16777220
                // and 16777301 give 16777301.
                if (resourceID < Convert.ToInt32(result["ResourceID"].StringValue))
                {
                    resourceID = Convert.ToInt32(result["ResourceID"].StringValue);
                }
            }
            if (resourceID == 0)
            {
                log.Debug("Found 0 Devices with Obsolet = 0 and Decommissioned = 0, Try to serach without this filter to get newly added devices.");
                results = connection.QueryProcessor.ExecuteQuery("SELECT * FROM SMS_R_SYSTEM WHERE Name='" + escapedName + "' ORDER BY ResourceID Desc");
                foreach (IResultObject result in results)
                {
                    log.Debug(result["Name"].StringValue + "(" + result["ResourceID"].StringValue + ")");
                    if (resourceID < Convert.ToInt32(result["ResourceID"].StringValue))
                    {
                        resourceID = Convert.ToInt32(result["ResourceID"].StringValue);
                    }
                }
            }
            if (resourceID != 0)
            {
                log.Debug("Found " + resourceID);
                return resourceID;
            }
            log.Error("No ResourceID found for " + DeviceName);
            throw new System.Exception("No ResourceID found for " + DeviceName);
        }

    }
}
